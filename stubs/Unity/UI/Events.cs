// Stand-in for UnityEngine.Events: UnityAction callbacks and UnityEvent listener lists with real Invoke.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public class UnityAction
    {
        readonly System.Action a;
        public UnityAction(System.Action a) { this.a = a; }
        public static implicit operator UnityAction(System.Action a) => a == null ? null : new UnityAction(a);
        public void Invoke() => a?.Invoke();
    }

    public class UnityAction<T0>
    {
        readonly System.Action<T0> a;
        public UnityAction(System.Action<T0> a) { this.a = a; }
        public static implicit operator UnityAction<T0>(System.Action<T0> a) => a == null ? null : new UnityAction<T0>(a);
        public void Invoke(T0 v) => a?.Invoke(v);
    }

    public abstract class UnityEventBase
    {
        public abstract void RemoveAllListeners();
    }

    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction call) { if (call != null) calls.Add(call); }
        public void RemoveListener(UnityAction call) => calls.Remove(call);
        public override void RemoveAllListeners() => calls.Clear();
        public void Invoke() { foreach (var c in calls.ToArray()) c.Invoke(); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        readonly List<UnityAction<T0>> calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) { if (call != null) calls.Add(call); }
        public void RemoveListener(UnityAction<T0> call) => calls.Remove(call);
        public override void RemoveAllListeners() => calls.Clear();
        public void Invoke(T0 v) { foreach (var c in calls.ToArray()) c.Invoke(v); }
    }
}
