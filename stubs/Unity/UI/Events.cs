// Stand-in for UnityEngine.Events: UnityAction callbacks and UnityEvent listener lists with real Invoke.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    /// <summary>
    /// A class wrapping System.Action here, whereas Unity's UnityAction is a delegate type.
    /// </summary>
    public class UnityAction
    {
        readonly System.Action a;
        public UnityAction(System.Action a) { this.a = a; }
        public static implicit operator UnityAction(System.Action a) => a == null ? null : new UnityAction(a);
        public void Invoke() => a?.Invoke();
    }

    public abstract class UnityEventBase { }

    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction call) { if (call != null) calls.Add(call); }
        public void Invoke() { foreach (var c in calls.ToArray()) c.Invoke(); }
    }
}
