// Stand-in for the mod library's R2API namespaces, written from the calls that src/TheHybrid
// makes: the prefab copy, the survivor list and the submodules it names.
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace R2API
{
    public static class PrefabAPI
    {
        /// <summary>A deep copy of the prefab named name; the prefab itself stays as it is.</summary>
        public static GameObject InstantiateClone(GameObject prefab, string name)
        {
            GameObject clone = UnityEngine.Object.Instantiate(prefab);
            clone.name = name;
            return clone;
        }
    }

    public static class SurvivorAPI
    {
        /// <summary>The survivors that the game offers.</summary>
        public static readonly List<SurvivorDef> Survivors = new List<SurvivorDef>();

        public static void AddSurvivor(SurvivorDef survivor)
        {
            Survivors.Add(survivor);
        }
    }

    public static class DifficultyAPI
    {
    }

    public static class LoadoutAPI
    {
    }

    public static class EntityAPI
    {
    }
}

namespace R2API.Utils
{
    [AttributeUsage(AttributeTargets.Class)]
    public class R2APISubmoduleDependency : Attribute
    {
        public R2APISubmoduleDependency(params string[] submodules)
        {
        }
    }
}
