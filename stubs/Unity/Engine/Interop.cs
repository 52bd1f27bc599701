// Stand-in for the IL2CPP interop base object and Il2CppSystem.Object/Type (engine): pointers, casts, type names.
using System;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long nextPointer;
        /// <summary>
        /// Pointer here is a rising counter, not a native IL2CPP object address as in
        /// Il2CppInterop.
        /// </summary>
        private IntPtr pointer = Next();
        internal bool collected;
        private static IntPtr Next() => new IntPtr(Interlocked.Increment(ref nextPointer));
        internal void Renew() { pointer = Next(); collected = false; }

        public IntPtr Pointer => pointer;
        public bool WasCollected => collected;
        public T TryCast<T>() where T : class => this as T;
        public Il2CppSystem.Type GetIl2CppType() => new Il2CppSystem.Type(GetType());
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase { }

    public class Type : Object
    {
        public readonly System.Type Clr;
        public Type(System.Type clr) { Clr = clr; }
        public string Name => Clr.Name;
        public string FullName => Clr.FullName;
        public override string ToString() => FullName;
    }
}
