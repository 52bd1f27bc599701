// Stand-in for UnityEngine's Resources and ScriptableObject (engine): lookups over every live object, assets included.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var r = new List<T>();
            foreach (var o in Object.All.ToArray()) if (!o.collected && o is T t) r.Add(t);
            return r.ToArray();
        }
        public static T Load<T>(string path) where T : Object => null;
        public static void UnloadUnusedAssets() { }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type);
    }
}
