/*
 * Checks what the plug-in's Awake does to the game through the host's Start. The test snapshots
 * the clay bruiser prefab's values, runs Start, then checks the registered clone's name, stats,
 * capsules, model, aim origin, hurt flags, pod, item display and catalog entry. Finally it checks
 * the prefab against its snapshot, showing that every edit landed on the clone only.
 */
using System.Linq;
using KinematicCharacterController;
using R2API;
using RoR2;
using UnityEngine;
using Xunit;

namespace TheHybrid.Tests
{
    public class AwakeTests
    {
        [Fact]
        public void AwakeRegistersACloneOfTheClayBruiserAsASurvivor()
        {
            GameObject prefab = Resources.Load<GameObject>("Prefabs/CharacterBodies/ClayBruiserBody");
            CharacterBody prefabStats = prefab.GetComponent<CharacterBody>();
            Transform prefabModel = prefab.GetComponent<ModelLocator>().modelBaseTransform;
            // Vector3 is a struct, so these locals are copies that a later edit of the prefab
            // cannot change.
            Vector3 modelScale = prefabModel.localScale;
            Vector3 modelPosition = prefabModel.localPosition;
            Vector3 aimOrigin = prefabStats.aimOriginTransform.localPosition;
            float damage = prefabStats.baseDamage;
            // With the stub prefab's single capsule, radius 1.5 and height 5, the clone should
            // show 0.15 and 2.
            var capsules = prefab.GetComponentsInChildren<KinematicCharacterMotor>().Select(m => (m.Capsule.radius, m.Capsule.height)).ToArray();

            TheHybrid plugin = TheHybridHost.Program.Start();

            GameObject body = plugin.TheHybridBody;
            // SurvivorAPI.Survivors is static, so Single holds only while Start runs once in the
            // test process.
            Assert.Same(body, SurvivorAPI.Survivors.Single().bodyPrefab);
            Assert.NotSame(prefab, body);
            Assert.Equal("TheHybrid", body.name);
            CharacterBody stats = body.GetComponent<CharacterBody>();
            Assert.Equal((15f, 0.1f, 5f, 0.25f, 600f, 50f, 70f, 5f, 0.5f, 8f, 1f),
                (stats.baseDamage, stats.levelDamage, stats.baseCrit, stats.levelCrit, stats.baseMaxHealth, stats.levelMaxHealth,
                 stats.baseArmor, stats.baseRegen, stats.levelRegen, stats.baseMoveSpeed, stats.baseAttackSpeed));
            Assert.Equal(capsules.Select(c => (c.radius * 0.1f, c.height * 0.4f)),
                body.GetComponentsInChildren<KinematicCharacterMotor>().Select(m => (m.Capsule.radius, m.Capsule.height)));
            Transform model = body.GetComponent<ModelLocator>().modelBaseTransform;
            Assert.Equal(modelScale * 0.65f, model.localScale);
            // For the stub prefab, the model's (0, 0.5, 0) should become (0, 2.5, 0), and below,
            // the aim origin's (0, 3, 0) should become (0, 2, 0).
            Assert.Equal(modelPosition + new Vector3(0, 2, 0), model.localPosition);
            Assert.Equal(aimOrigin + new Vector3(0, -1, 0), stats.aimOriginTransform.localPosition);
            SetStateOnHurt hurt = body.GetComponent<SetStateOnHurt>();
            Assert.Equal((false, false, true), (hurt.canBeStunned, hurt.canBeHitStunned, hurt.canBeFrozen));
            GameObject toolbot = Resources.Load<GameObject>("Prefabs/CharacterBodies/toolbotbody");
            // Same requires the clone to reference the toolbot's own pod object rather than a copy
            // of it.
            Assert.Same(toolbot.GetComponent<CharacterBody>().preferredPodPrefab, stats.preferredPodPrefab);
            Assert.NotNull(body.GetComponent<ItemDisplay>());
            Assert.True(BodyCatalog.FindBodyIndex(body) >= 0);

            // The prefab keeps its name, stats, model, aim origin and capsules.
            Assert.Equal("ClayBruiserBody", prefab.name);
            Assert.Equal(damage, prefabStats.baseDamage);
            Assert.Equal((modelScale, modelPosition), (prefabModel.localScale, prefabModel.localPosition));
            Assert.Equal(aimOrigin, prefabStats.aimOriginTransform.localPosition);
            Assert.Equal(capsules, prefab.GetComponentsInChildren<KinematicCharacterMotor>().Select(m => (m.Capsule.radius, m.Capsule.height)));
            // The stub prefab has no SetStateOnHurt, so the clone's one must have been added to
            // the clone alone.
            Assert.Null(prefab.GetComponent<SetStateOnHurt>());
        }
    }
}
