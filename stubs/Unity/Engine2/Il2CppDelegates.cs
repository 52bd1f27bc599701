// Stand-in for Il2CppSystem's delegate types (interop layer): wrap a System delegate, convert implicitly, combine with + and -.
namespace Il2CppSystem
{
    public abstract class Delegate : Object
    {
        protected static D Combine<D>(D a, D b) where D : Delegate, new()
        {
            var d = (System.Delegate)System.Delegate.Combine(a?.Inner, b?.Inner);
            return d == null ? null : new D { Inner = d };
        }
        protected static D Remove<D>(D a, D b) where D : Delegate, new()
        {
            var d = (System.Delegate)System.Delegate.Remove(a?.Inner, b?.Inner);
            return d == null ? null : new D { Inner = d };
        }
        internal System.Delegate Inner;
    }

    /// <summary>
    /// This type has no Invoke, unlike the Il2CppInterop delegate it imitates, so only
    /// Action&lt;T&gt; here can be called.
    /// </summary>
    public class Action : Delegate
    {
        public Action() { }
        public Action(System.Action a) { Inner = a; }
        public static implicit operator Action(System.Action a) => a == null ? null : new Action(a);
        public static Action operator +(Action a, Action b) => Combine(a, b);
        public static Action operator -(Action a, Action b) => Remove(a, b);
    }

    public class Action<T> : Delegate
    {
        public Action() { }
        public Action(System.Action<T> a) { Inner = a; }
        public void Invoke(T x) => ((System.Action<T>)Inner)?.Invoke(x);
        public static implicit operator Action<T>(System.Action<T> a) => a == null ? null : new Action<T>(a);
        public static Action<T> operator +(Action<T> a, Action<T> b) => Combine(a, b);
        public static Action<T> operator -(Action<T> a, Action<T> b) => Remove(a, b);
    }
}
