// Does the mod loader's and the game's part for src/TheHybrid, on the stand-in in stubs/:
// loads the plug-in, builds the body catalog and prints what the plug-in registered.
using System;
using System.Linq;
using KinematicCharacterController;
using R2API;
using RoR2;
using UnityEngine;

namespace TheHybridHost
{
    public static class Program
    {
        /// <summary>
        /// The loader adds the plug-in to a GameObject and calls its Awake; the game then builds
        /// its body catalog.
        /// </summary>
        public static TheHybrid.TheHybrid Start()
        {
            var plugin = new GameObject("PluginManager").AddComponent<TheHybrid.TheHybrid>();
            plugin.Awake();
            BodyCatalog.Init();
            return plugin;
        }

        public static void Main()
        {
            Start();
            SurvivorDef survivor = SurvivorAPI.Survivors.Last();
            GameObject body = survivor.bodyPrefab;
            CharacterBody stats = body.GetComponent<CharacterBody>();
            Transform model = body.GetComponent<ModelLocator>().modelBaseTransform;
            SetStateOnHurt hurt = body.GetComponent<SetStateOnHurt>();

            Console.WriteLine($"survivor: {survivor.name}");
            Console.WriteLine($"body: {body.name}, catalog index {BodyCatalog.FindBodyIndex(body)}");
            Console.WriteLine($"damage {stats.baseDamage} (+{stats.levelDamage}/level), crit {stats.baseCrit} (+{stats.levelCrit}/level), " +
                $"health {stats.baseMaxHealth} (+{stats.levelMaxHealth}/level), armor {stats.baseArmor}, " +
                $"regen {stats.baseRegen} (+{stats.levelRegen}/level), move speed {stats.baseMoveSpeed}, attack speed {stats.baseAttackSpeed}");
            Console.WriteLine($"model: scale {model.localScale}, position {model.localPosition}");
            Console.WriteLine($"aim origin: {stats.aimOriginTransform.localPosition}");
            foreach (KinematicCharacterMotor motor in body.GetComponentsInChildren<KinematicCharacterMotor>())
            {
                Console.WriteLine($"motor capsule: radius {motor.Capsule.radius}, height {motor.Capsule.height}");
            }
            Console.WriteLine($"hurt: stunned {hurt.canBeStunned}, hit-stunned {hurt.canBeHitStunned}, frozen {hurt.canBeFrozen}");
            Console.WriteLine($"pod: {stats.preferredPodPrefab.name}");
        }
    }
}
