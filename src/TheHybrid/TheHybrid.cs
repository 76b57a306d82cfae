/*
 * Builds a new playable survivor by cloning an existing character body prefab, resizing its model
 * and collision capsule, and setting its stats, hurt behaviour and drop pod. Everything runs once
 * in Awake: the clone is made first because every later step edits that copy. The body is then
 * registered with the body catalog through a callback, and a survivor definition pointing at the
 * same body and model is registered with SurvivorAPI.
 */
using UnityEngine;
using RoR2.UI;
using RoR2;
using R2API;
using TheHybrid;
using R2API.Utils;
using BepInEx;
using KinematicCharacterController;

namespace TheHybrid
{
    [R2APISubmoduleDependency(new string[]
        {
             nameof(SurvivorAPI),
             nameof(DifficultyAPI) ,
             nameof(LoadoutAPI) ,
             nameof(PrefabAPI),
             nameof(EntityAPI)
        }
    )]

    [BepInDependency("com.bepis.r2api")]
    [BepInPlugin("com.TheHybrid.Hybrid", "Hybrid", "4.0")]

    public class TheHybrid : BaseUnityPlugin
    {
        public GameObject TheHybridBody;

        public void Awake()
        {
            TheHybridBody = PrefabAPI.InstantiateClone(Resources.Load<GameObject>("Prefabs/CharacterBodies/ClayBruiserBody"), "HybridBody");

            GameObject TheHybridModel = TheHybridBody.GetComponent<ModelLocator>().modelBaseTransform.gameObject;

            // Shrinks the model to 65% and lifts it 2 units, and the aim origin is lowered 1 unit.
            TheHybridModel.transform.localScale *= 0.65f;
            TheHybridModel.transform.Translate(new Vector3(0, 2, 0));
            TheHybridBody.GetComponent<CharacterBody>().aimOriginTransform.Translate(new Vector3(0, -1, 0));


            foreach (var motor in TheHybridBody.GetComponentsInChildren<KinematicCharacterMotor>())
            {
                // The collision capsule becomes far smaller than the model: a radius of 1 becomes
                // 0.1 and a height of 4 becomes 1.6.
                motor.SetCapsuleDimensions(motor.Capsule.radius * 0.1f, motor.Capsule.height * 0.4f, 0f);
            }

            // The callback adds the same prefab object, so changes made later in Awake are still
            // on it.
            BodyCatalog.getAdditionalEntries += list =>
            {
                list.Add(TheHybridBody);
            };

            CharacterBody bodyComponent = TheHybridBody.GetComponent<CharacterBody>();

            bodyComponent.baseDamage = 15;
            bodyComponent.levelDamage = 0.1f;

            bodyComponent.baseCrit = 5;
            bodyComponent.levelCrit = 0.25f;

            bodyComponent.baseMaxHealth = 600;
            bodyComponent.levelMaxHealth = 50;

            bodyComponent.baseArmor = 70f;

            bodyComponent.baseRegen = 5;
            bodyComponent.levelRegen = 0.5f;

            bodyComponent.baseMoveSpeed = 8;

            bodyComponent.baseAttackSpeed = 1;


            bodyComponent.name = "TheHybrid";

            TheHybridBody.AddComponent<SetStateOnHurt>();

            // The hurt state cannot stun or hit-stun this body, but freezing can still interrupt
            // it.
            TheHybridBody.GetComponent<SetStateOnHurt>().canBeStunned = false;
            TheHybridBody.GetComponent<SetStateOnHurt>().canBeHitStunned = false;
            TheHybridBody.GetComponent<SetStateOnHurt>().canBeFrozen = true;


            // Borrows the drop pod of the toolbot body.
            TheHybridBody.GetComponent<CharacterBody>().preferredPodPrefab = Resources.Load<GameObject>("Prefabs/CharacterBodies/toolbotbody").GetComponent<CharacterBody>().preferredPodPrefab;


            TheHybridBody.AddComponent<ItemDisplay>();

            // The display prefab is the resized model itself.
            SurvivorDef survivorDef = new SurvivorDef
            {
                bodyPrefab = TheHybridBody,
                descriptionToken = "MyDescription",
                displayPrefab = TheHybridModel,
                primaryColor = new Color(0.8039216f, 0.48235294f, 0.84313726f),

                name = "MyCharacterName",
                unlockableName = ""
            };

            SurvivorAPI.AddSurvivor(survivorDef);
        }
    }
}
