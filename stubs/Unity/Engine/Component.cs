// Stand-in for UnityEngine's Component, Behaviour and MonoBehaviour (engine): lifecycle messages and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject m_go;

        public GameObject gameObject => m_go;
        public Transform transform => m_go?.transform;
        public override string name { get => m_go is not null ? m_go.name : base.name; set { if (m_go is not null) m_go.name = value; else base.name = value; } }
        public bool CompareTag(string t) => m_go.tag == t;

        public T GetComponent<T>() => m_go.GetComponent<T>();
        public T[] GetComponents<T>() => m_go.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_go.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_go.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_go.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_go.GetComponentInParent<T>(includeInactive);

        internal virtual void ResetForClone(GameObject go) { m_go = go; }

        internal void DestroyComponent()
        {
            if (this is Behaviour b) b.Destroyed(m_go is not null && m_go.activeInHierarchy);
            m_go?.components.Remove(this);
            collected = true;
        }
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true, awoken;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (awoken && Alive(this) && m_go.activeInHierarchy) Messages.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => m_enabled && awoken && Alive(this) && m_go.activeInHierarchy;

        internal void HierarchyActive(bool now)
        {
            if (now)
            {
                if (!awoken) { awoken = true; Messages.Send(this, "Awake"); }
                if (m_enabled && Alive(this)) Messages.Send(this, "OnEnable");
            }
            else
            {
                if (m_enabled && awoken) Messages.Send(this, "OnDisable");
                if (this is MonoBehaviour mb) mb.StopAllCoroutines();
            }
        }

        internal void Destroyed(bool wasActive)
        {
            if (collected) return;
            if (wasActive && m_enabled && awoken) Messages.Send(this, "OnDisable");
            if (awoken) Messages.Send(this, "OnDestroy");
            if (this is MonoBehaviour mb) mb.StopAllCoroutines();
        }

        internal override void ResetForClone(GameObject go) { base.ResetForClone(go); awoken = false; }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        internal override void ResetForClone(GameObject go) { base.ResetForClone(go); started = false; }

        /// <summary>
        /// Unity logs an error and starts nothing when the GameObject is inactive; this stub still
        /// creates and registers the coroutine, and its first Step marks it done without running
        /// any of the routine.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(this, routine);
            Coroutine.Running.Add(c);
            c.Step();
            return c;
        }
        /// <summary>
        /// Only StopAllCoroutines exists here; Unity's MonoBehaviour also has StopCoroutine to end
        /// a single routine.
        /// </summary>
        public void StopAllCoroutines() { foreach (var c in Coroutine.Running) if (c.owner == this) c.done = true; }


        // Start once, before the first Update (a Start that returns IEnumerator runs as a coroutine).
        internal void RunStart()
        {
            started = true;
            if (Messages.Send(this, "Start") is IEnumerator e) StartCoroutine(e);
        }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public class WaitForSecondsRealtime
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float time) { seconds = time; }
    }
    public sealed class WaitUntil
    {
        internal readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
    }
    public sealed class WaitWhile
    {
        internal readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal static readonly List<Coroutine> Running = new List<Coroutine>();
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        private object waitingOn;
        private float until;
        private int frame = -1;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }

        private bool Waiting()
        {
            switch (waitingOn)
            {
                case WaitForSeconds _: return Time.time < until;
                case WaitForSecondsRealtime _: return Time.unscaledTime < until;
                case Coroutine c: return !c.done;
                case WaitUntil w: return !w.predicate();
                case WaitWhile w: return w.predicate();
                default: return false;
            }
        }

        // Runs until the next yield that waits (or the end).
        internal void Step()
        {
            if (done || frame == Time.frameCount) return;
            frame = Time.frameCount;
            if (!Object.Alive(owner) || !owner.gameObject.activeInHierarchy) { done = true; return; }
            if (Waiting()) return;
            waitingOn = null;
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); done = true; return; }
                if (done) return;
                if (!more) { stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested) { stack.Push(nested); continue; }
                if (y is WaitForSeconds ws) until = Time.time + ws.seconds;
                else if (y is WaitForSecondsRealtime wr) until = Time.unscaledTime + wr.seconds;
                waitingOn = y;
                return;
            }
            done = true;
        }

        internal static void AdvanceAll()
        {
            foreach (var c in Running.ToArray()) c.Step();
            Running.RemoveAll(c => c.done);
        }
    }
}
