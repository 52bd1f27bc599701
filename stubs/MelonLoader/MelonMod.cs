// Stand-in for MelonLoader's melon base classes (MelonBase, MelonTypeBase<T>, MelonMod) and its assembly attributes.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace MelonLoader
{
    public abstract class MelonBase
    {
        public MelonInfoAttribute Info { get; internal set; }
        public Assembly MelonAssembly { get; internal set; }
        public MelonLogger.Instance LoggerInstance { get; internal set; }
        public HarmonyLib.Harmony HarmonyInstance { get; internal set; }

        /// <summary>
        /// Only these callbacks are raised in this stub; the real MelonBase also has others, such
        /// as OnFixedUpdate, OnSceneWasUnloaded and OnDeinitializeMelon.
        /// </summary>
        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnGUI() { }
        public virtual void OnApplicationQuit() { }
    }

    public abstract class MelonTypeBase<T> : MelonBase where T : MelonTypeBase<T>
    {
        internal static readonly List<T> registered = new List<T>();
        public static IReadOnlyList<T> RegisteredMelons => registered;
    }

    public abstract class MelonMod : MelonTypeBase<MelonMod> { }

    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
        public MelonInfoAttribute(Type type, string name, string version, string author)
        { SystemType = type; Name = name; Version = version; Author = author; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class MelonGameAttribute : Attribute { }
}
