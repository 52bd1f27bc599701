// Stand-in for UnityEngine.Object (engine): live-object registry, null semantics, Destroy, Find and Instantiate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.StandIn;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object : Il2CppSystem.Object
    {
        // Every object made and not yet destroyed (destroyed ones are skipped and swept out at frame end).
        internal static readonly List<Object> All = new List<Object>();
        private static readonly List<Object> pending = new List<Object>();
        private static readonly List<(Object o, float at)> timed = new List<(Object, float)>();

        private string m_name = "";
        public HideFlags hideFlags { get; set; }

        public Object() { All.Add(this); }

        public virtual string name { get => m_name; set => m_name = value ?? ""; }
        public override string ToString() => $"{name} ({GetType().FullName})";

        internal static bool Alive(Object o) => o is not null && !o.collected;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b)
        {
            bool la = Alive(a), lb = Alive(b);
            return !la && !lb || la && lb && ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object u ? this == u : o == null && !Alive(this);
        public override int GetHashCode() => Pointer.GetHashCode();

        // ---- destroy ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!Alive(obj)) return;
            // When no frame has started, the object is destroyed at once, whereas Unity always
            // defers Destroy until after the current update loop.
            if (t > 0f) timed.Add((obj, Time.time + t));
            else if (Frame.Started) { if (!pending.Contains(obj)) pending.Add(obj); }
            else DestroyNow(obj);
        }
        public static void DestroyImmediate(Object obj) => DestroyNow(obj);

        internal static void DestroyNow(Object obj)
        {
            if (!Alive(obj)) return;
            // Destroying a Transform silently does nothing here, while Unity logs an error saying
            // to destroy the GameObject instead.
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) { if (c is Transform) return; c.DestroyComponent(); }
            else obj.collected = true;
        }

        // Frame end: due timed destroys, then everything Destroy()ed this frame, then sweep.
        internal static void FlushDestroys()
        {
            for (int i = timed.Count - 1; i >= 0; i--)
                if (timed[i].at <= Time.time) { pending.Add(timed[i].o); timed.RemoveAt(i); }
            while (pending.Count > 0)
            {
                var batch = pending.ToArray(); pending.Clear();
                foreach (var o in batch) DestroyNow(o);
            }
            All.RemoveAll(o => o.collected);
        }

        // ---- find ----
        internal static bool InLiveScene(Object o, bool includeInactive)
        {
            GameObject go = o as GameObject ?? (o as Component)?.gameObject;
            if (go is null) return false;
            if (!go.scene.IsValid()) return false;
            return includeInactive || go.activeInHierarchy;
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var r = new List<T>();
            foreach (var o in All.ToArray()) if (!o.collected && o is T t && InLiveScene(o, includeInactive)) r.Add(t);
            return r.ToArray();
        }
        public static T FindObjectOfType<T>() where T : Object => FindObjectOfType<T>(false);
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object
        {
            foreach (var o in All.ToArray()) if (!o.collected && o is T t && InLiveScene(o, includeInactive)) return t;
            return null;
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go is not null) go.transform.root.gameObject.sceneId = Scenes.DontDestroyOnLoadId;
        }

        // ---- instantiate ----
        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, null, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, null, null, false);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, position, rotation, true);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, position, rotation, true);

        private static Object Clone(Object original, Transform parent, Vector3? pos, Quaternion? rot, bool worldStays)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo is null)
            {
                // A non-GameObject copy is shallow, so its arrays, lists and referenced objects
                // stay shared with the original, whereas Unity copies serialized fields through
                // serialization.
                var copy = (Object)original.MemberwiseClone();
                copy.Renew(); copy.name = original.name + "(Clone)"; All.Add(copy);
                return copy;
            }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject root = CopyTree(srcGo, map);
            root.name = srcGo.name + "(Clone)";
            foreach (var kv in map) if (kv.Value is Component c && c is not Transform) Remap(c, map);
            Transform t = root.transform;
            bool active = root.m_active;
            root.m_active = false;
            if (parent is not null) t.SetParent(parent, worldStays);
            else root.sceneId = Scenes.ActiveId;
            if (pos.HasValue) { t.position = pos.Value; t.rotation = rot.Value; }
            root.m_active = active;
            if (root.Live) root.PropagateActive(true);
            return original is GameObject ? root : map[original];
        }

        private static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, 0) { layer = src.layer, tag = src.tag, hideFlags = src.hideFlags };
            go.m_active = src.m_active;
            map[src] = go;
            Transform st = src.transform, dt = go.transform;
            if (st.GetType() != dt.GetType()) dt = go.ReplaceTransform((Transform)Activator.CreateInstance(st.GetType()));
            dt.CopyFrom(st);
            map[st] = dt;
            foreach (var c in src.components)
            {
                if (c is Transform || c.collected) continue;
                // Copies every field, private unserialized ones included, whereas Unity copies
                // only serialized fields and gives the rest their initial values.
                var cc = (Component)c.MemberwiseClone();
                cc.Renew(); cc.ResetForClone(go);
                All.Add(cc); go.components.Add(cc);
                map[c] = cc;
            }
            foreach (var ch in st.children.ToArray())
            {
                if (ch.collected) continue;
                var cgo = CopyTree(ch.gameObject, map);
                cgo.transform.AttachTo(dt);
            }
            return go;
        }

        private static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        private static FieldInfo[] FieldsOf(Type t)
        {
            if (fieldCache.TryGetValue(t, out var f)) return f;
            var list = new List<FieldInfo>();
            for (var k = t; k != null && k != typeof(Object); k = k.BaseType)
                foreach (var fi in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!fi.FieldType.IsPrimitive && !fi.FieldType.IsEnum && fi.FieldType != typeof(string)) list.Add(fi);
            return fieldCache[t] = list.ToArray();
        }

        private static void Remap(Component c, Dictionary<Object, Object> map)
        {
            // Only direct Object fields, Object arrays and generic Object lists are redirected to
            // the clones. References nested inside serializable classes or structs keep pointing
            // at the original hierarchy, unlike Unity, which remaps those too.
            foreach (var f in FieldsOf(c.GetType()))
            {
                if (f.DeclaringType == typeof(Component) || f.DeclaringType == typeof(Behaviour) || f.DeclaringType == typeof(MonoBehaviour)) continue;
                object v = f.GetValue(c);
                if (v is Object o) { if (map.TryGetValue(o, out var n)) f.SetValue(c, n); }
                else if (v is Array a && typeof(Object).IsAssignableFrom(a.GetType().GetElementType()))
                {
                    var na = (Array)a.Clone();
                    for (int i = 0; i < na.Length; i++) if (na.GetValue(i) is Object e && map.TryGetValue(e, out var ne)) na.SetValue(ne, i);
                    f.SetValue(c, na);
                }
                else if (v is IList l && !(v is Array) && v.GetType().IsGenericType
                         && typeof(Object).IsAssignableFrom(v.GetType().GetGenericArguments()[0]))
                {
                    var nl = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var e in l) nl.Add(e is Object eo && map.TryGetValue(eo, out var ne) ? ne : e);
                    f.SetValue(c, nl);
                }
            }
        }
    }
}
