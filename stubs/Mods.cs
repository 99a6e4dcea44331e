// Stand-in for BepInEx (the plug-in loader) and R2API (the game's content and language registries):
// only the members the plug-in calls. The registries are plain lists that the host reads.
using System;
using System.Collections.Generic;
using System.Reflection;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName;
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) => Log("Info   ", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error  ", data);
        private void Log(string level, object data) => System.Console.WriteLine("[" + level + ":" + SourceName + "] " + data);
    }
}

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID, Name, Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute { public BepInDependency(string dependencyGUID) { } }
    public class PluginInfo { public string Location; }

    public class BaseUnityPlugin : MonoBehaviour
    {
        private Logging.ManualLogSource logger;
        protected Logging.ManualLogSource Logger => logger ?? (logger = new Logging.ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name));
        public PluginInfo Info => new PluginInfo { Location = GetType().Assembly.Location };
    }
}

namespace R2API
{
    public static class ContentAddition
    {
        public static readonly List<GameObject> Bodies = new List<GameObject>();
        public static readonly List<SurvivorDef> Survivors = new List<SurvivorDef>();
        public static readonly List<SkillDef> SkillDefs = new List<SkillDef>();
        public static readonly List<SkillFamily> SkillFamilies = new List<SkillFamily>();
        public static readonly List<BuffDef> BuffDefs = new List<BuffDef>();
        public static readonly List<Type> States = new List<Type>();
        public static bool AddBody(GameObject bodyPrefab) { Bodies.Add(bodyPrefab); return true; }
        public static bool AddSurvivorDef(SurvivorDef survivorDef) { Survivors.Add(survivorDef); return true; }
        public static bool AddSkillFamily(SkillFamily skillFamily) { SkillFamilies.Add(skillFamily); return true; }
        public static bool AddSkillDef(SkillDef skillDef)
        {
            SkillDefs.Add(skillDef);
            AddEntityState(skillDef.activationState.stateType, out _);
            return true;
        }
        public static bool AddBuffDef(BuffDef buffDef)
        {
            buffDef.buffIndex = (BuffIndex)BuffDefs.Count;
            BuffDefs.Add(buffDef);
            return true;
        }
        public static SerializableEntityStateType AddEntityState(Type entityStateType, out bool wasAdded)
        {
            wasAdded = !States.Contains(entityStateType);
            if (wasAdded) States.Add(entityStateType);
            return new SerializableEntityStateType(entityStateType);
        }
    }

    public static class PrefabAPI
    {
        /// <summary>
        /// This stub ignores registerNetwork and only copies the object without making it live,
        /// while R2API registers the clone for networking when that flag is true.
        /// </summary>
        public static GameObject InstantiateClone(GameObject g, string nameToSet, bool registerNetwork = true) => g.Copy(nameToSet, false);
    }

    public static class LanguageAPI
    {
        public static readonly Dictionary<string, string> Tokens = new Dictionary<string, string>();
        public static void Add(string key, string value) => Tokens[key] = value;
    }
}
