// Stand-in plumbing for the engine's script messages (Awake, Start, Update, ...): reflection lookup cached per type.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string name, Type arg = null)
        {
            string key = arg == null ? name : name + "(" + arg.Name;
            if (cache.TryGetValue((type, key), out var m)) return m;
            var args = arg == null ? Type.EmptyTypes : new[] { arg };
            for (var t = type; t != null && m == null && t != typeof(MonoBehaviour) && t != typeof(Behaviour); t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, args, null);
            return cache[(type, key)] = m;
        }

        internal static bool Has(Object o, string name) => Find(o.GetType(), name) != null;

        internal static object Send(Object o, string name) => Send(o, name, null, null);
        internal static object Send(Object o, string name, Type argType, object arg)
        {
            var m = Find(o.GetType(), name, argType);
            if (m == null) return null;
            try { return m.Invoke(o, argType == null ? null : new[] { arg }); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); return null; }
        }
    }
}
