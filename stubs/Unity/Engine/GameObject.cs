// Stand-in for UnityEngine's GameObject (engine): components, activation, scene membership, lookups.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool m_active = true;
        internal int sceneId;
        private Transform m_transform;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Scenes.ActiveId) { }
        internal GameObject(string name, int scene)
        {
            this.name = name;
            sceneId = scene;
            m_transform = new Transform();
            m_transform.m_go = this;
            components.Add(m_transform);
        }

        public Transform transform => m_transform;
        /// <summary>
        /// Any int is kept in this stub, whereas Unity only accepts layers 0 to 31 and reports an
        /// error for others.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted here; Unity throws when the tag is not defined in the project's
        /// tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public Scene scene => new Scene(collected ? 0 : m_transform.root.gameObject.sceneId);

        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && !collected && (m_transform.parent is null || m_transform.parent.gameObject.activeInHierarchy);

        // Active and in a scene (assets/prefabs get no script messages).
        internal bool Live => activeInHierarchy && m_transform.root.gameObject.sceneId != 0;

        public void SetActive(bool value)
        {
            if (m_active == value || collected) return;
            bool was = Live;
            m_active = value;
            if (was != Live) PropagateActive(!was);
        }

        // Awake/OnEnable (or OnDisable) down the subtree whose active state just changed.
        internal void PropagateActive(bool now)
        {
            foreach (var c in components.ToArray())
                if (c is Behaviour b && Alive(b)) b.HierarchyActive(now);
            foreach (var ch in m_transform.children.ToArray())
                if (ch.gameObject.m_active) ch.gameObject.PropagateActive(now);
        }

        // ---- components ----
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
                return m_transform.GetType() == type ? m_transform : ReplaceTransform((Transform)Activator.CreateInstance(type));
            var c = (Component)Activator.CreateInstance(type);
            c.m_go = this;
            components.Add(c);
            if (c is Behaviour b && Live) b.HierarchyActive(true);
            return c;
        }

        internal Transform ReplaceTransform(Transform t)
        {
            Transform old = m_transform;
            t.m_go = this;
            t.CopyFrom(old);
            t.TakeHierarchyOf(old);
            components[components.IndexOf(old)] = t;
            m_transform = t;
            old.collected = true;
            return t;
        }

        public T GetComponent<T>()
        {
            foreach (var c in components) if (c is T t && Alive(c)) return t;
            return default;
        }
        public T[] GetComponents<T>()
        {
            var r = new List<T>();
            foreach (var c in components) if (c is T t && Alive(c)) r.Add(t);
            return r.ToArray();
        }
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var r = new List<T>();
            Collect(r, includeInactive, true);
            return r.Count > 0 ? r[0] : default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var r = new List<T>();
            Collect(r, includeInactive, false);
            return r.ToArray();
        }
        private bool Collect<T>(List<T> r, bool includeInactive, bool firstOnly)
        {
            if (!includeInactive && !activeInHierarchy) return false;
            foreach (var c in components) if (c is T t && Alive(c)) { r.Add(t); if (firstOnly) return true; }
            foreach (var ch in m_transform.children)
                if (Alive(ch) && ch.gameObject.Collect(r, includeInactive, firstOnly)) return true;
            return false;
        }
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = m_transform; t is not null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        // ---- lookups ----
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            Primitives.Fill(go, type);
            return go;
        }

        // ---- destroy ----
        internal void DestroyTree()
        {
            bool wasActive = activeInHierarchy;
            foreach (var ch in m_transform.children.ToArray()) ch.gameObject.DestroyTree();
            foreach (var c in components.ToArray())
                if (c is Behaviour b) b.Destroyed(wasActive);
            foreach (var c in components) c.collected = true;
            m_transform.Detach();
            collected = true;
        }
    }
}
