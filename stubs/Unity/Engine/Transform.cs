// Stand-in for UnityEngine's Transform (engine): hierarchy and world/local math.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal readonly List<Transform> children = new List<Transform>();
        private Vector3 lp, ls = Vector3.one;
        private Quaternion lr = Quaternion.identity;

        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.m_parent is not null) t = t.m_parent; return t; } }
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public Vector3 localPosition { get => lp; set => lp = value; }
        public Quaternion localRotation { get => lr; set => lr = Quaternion.Normalize(value); }
        public Vector3 localScale { get => ls; set => ls = value; }
        public Vector3 localEulerAngles { get => lr.eulerAngles; set => lr = Quaternion.Euler(value); }

        public Matrix4x4 localToWorldMatrix
        {
            get { var m = Matrix4x4.TRS(lp, lr, ls); return m_parent is null ? m : m_parent.localToWorldMatrix * m; }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => m_parent is null ? lp : m_parent.localToWorldMatrix.MultiplyPoint3x4(lp);
            set => lp = m_parent is null ? value : m_parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => m_parent is null ? lr : m_parent.rotation * lr;
            set => lr = Quaternion.Normalize(m_parent is null ? value : Quaternion.Inverse(m_parent.rotation) * value);
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => m_parent is null ? ls : Vector3.Scale(m_parent.lossyScale, ls);

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 d = worldPosition - position;
            if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(d, worldUp);
        }

        // ---- hierarchy ----
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, m_parent)) return;
            for (var a = p; a is not null; a = a.m_parent) if (ReferenceEquals(a, this)) return;
            Vector3 wp = position, wsc = lossyScale; Quaternion wr = rotation;
            bool was = m_go.Live;
            if (m_parent is not null && p is null) m_go.sceneId = m_parent.root.gameObject.sceneId;
            Detach();
            if (p is not null) AttachTo(p);
            if (worldPositionStays)
            {
                rotation = wr; position = wp;
                Vector3 ps = m_parent is null ? Vector3.one : m_parent.lossyScale;
                ls = new Vector3(Div(wsc.x, ps.x), Div(wsc.y, ps.y), Div(wsc.z, ps.z));
            }
            if (was != m_go.Live && m_go.m_active) m_go.PropagateActive(!was);
        }
        private static float Div(float a, float b) => b == 0f ? 0f : a / b;

        internal void AttachTo(Transform p) { m_parent = p; p.children.Add(this); }
        internal void Detach() { m_parent?.children.Remove(this); m_parent = null; }
        internal virtual void CopyFrom(Transform o) { lp = o.lp; lr = o.lr; ls = o.ls; }
        internal void TakeHierarchyOf(Transform old)
        {
            if (old.m_parent is not null) { int i = old.m_parent.children.IndexOf(old); old.m_parent.children[i] = this; m_parent = old.m_parent; old.m_parent = null; }
            foreach (var c in old.children) { c.m_parent = this; children.Add(c); }
            old.children.Clear();
        }

        public bool IsChildOf(Transform p) { for (var t = this; t is not null; t = t.m_parent) if (ReferenceEquals(t, p)) return true; return false; }
        /// <summary>
        /// Every root gives 0 here and SetSiblingIndex leaves roots as they are, unlike Unity,
        /// where root objects keep an order within their scene.
        /// </summary>
        public int GetSiblingIndex() => m_parent is null ? 0 : m_parent.children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            if (m_parent is null) return;
            var l = m_parent.children; l.Remove(this); l.Insert(System.Math.Clamp(index, 0, l.Count), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        // Path lookup by child names ("a/b/c"), direct children only per step.
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (var part in n.Split('/'))
            {
                Transform hit = null;
                foreach (var c in t.children) if (Alive(c) && c.name == part) { hit = c; break; }
                if (hit is null) return null;
                t = hit;
            }
            return t;
        }
    }
}
