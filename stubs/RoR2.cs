// Stand-in for the game's RoR2 namespace, written from the calls that src/TheHybrid makes: the
// components it edits, the body catalog and the two prefabs it loads, built in code as plain
// placeholders. It is not the game.
using System;
using System.Collections.Generic;
using KinematicCharacterController;
using UnityEngine;

namespace RoR2
{
    public class CharacterBody : MonoBehaviour
    {
        public Transform aimOriginTransform;
        public GameObject preferredPodPrefab;
        public float baseDamage;
        public float levelDamage;
        public float baseCrit;
        public float levelCrit;
        public float baseMaxHealth;
        public float levelMaxHealth;
        public float baseArmor;
        public float baseRegen;
        public float levelRegen;
        public float baseMoveSpeed;
        public float baseAttackSpeed;
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelBaseTransform;
    }

    public class SetStateOnHurt : MonoBehaviour
    {
        public bool canBeStunned = true;
        public bool canBeHitStunned = true;
        public bool canBeFrozen = true;
    }

    public class ItemDisplay : MonoBehaviour
    {
    }

    public class SurvivorDef
    {
        public GameObject bodyPrefab;
        public GameObject displayPrefab;
        public string descriptionToken;
        public Color primaryColor;
        public string name;
        public string unlockableName;
    }

    public static class BodyCatalog
    {
        private static List<GameObject> bodyPrefabs = new List<GameObject>();

        /// <summary>Raised with the list of body prefabs while the game builds the catalog.</summary>
        public static event Action<List<GameObject>> getAdditionalEntries;

        /// <summary>Builds the catalog, as the game does once at start: each body's index is its place in it.</summary>
        public static void Init()
        {
            var bodies = new List<GameObject>(GameAssets.Prefabs.Values);
            getAdditionalEntries?.Invoke(bodies);
            bodyPrefabs = bodies;
        }

        /// <summary>The body's index in the catalog, or -1 for a body that is not in it.</summary>
        public static int FindBodyIndex(GameObject body)
        {
            return bodyPrefabs.IndexOf(body);
        }
    }

    /// <summary>The game's own assets that the plug-in loads: two body prefabs.</summary>
    internal static class GameAssets
    {
        internal static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>
        {
            ["Prefabs/CharacterBodies/ClayBruiserBody"] = ClayBruiserBody(),
            ["Prefabs/CharacterBodies/toolbotbody"] = ToolbotBody(),
        };

        private static GameObject ClayBruiserBody()
        {
            var body = new GameObject("ClayBruiserBody");
            var model = new GameObject("ModelBase");
            model.transform.SetParent(body.transform);
            model.transform.localPosition = new Vector3(0, 0.5f, 0);
            var aimOrigin = new GameObject("AimOrigin");
            aimOrigin.transform.SetParent(body.transform);
            aimOrigin.transform.localPosition = new Vector3(0, 3, 0);

            body.AddComponent<ModelLocator>().modelBaseTransform = model.transform;
            var stats = body.AddComponent<CharacterBody>();
            stats.aimOriginTransform = aimOrigin.transform;
            stats.baseDamage = 20;
            stats.baseMaxHealth = 1000;
            stats.baseArmor = 20;
            stats.baseMoveSpeed = 7;
            stats.baseAttackSpeed = 1;
            var capsule = body.AddComponent<CapsuleCollider>();
            capsule.radius = 1.5f;
            capsule.height = 5;
            body.AddComponent<KinematicCharacterMotor>().Capsule = capsule;
            return body;
        }

        private static GameObject ToolbotBody()
        {
            var body = new GameObject("ToolbotBody");
            body.AddComponent<CharacterBody>().preferredPodPrefab = new GameObject("ToolbotPod");
            return body;
        }
    }
}

namespace RoR2.UI
{
    /// <summary>The plug-in names this namespace but uses nothing in it.</summary>
    public static class Namespace
    {
    }
}
