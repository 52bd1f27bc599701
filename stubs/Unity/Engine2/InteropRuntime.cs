// Stand-in for Il2CppInterop.Runtime's type lookup and class injection (interop layer).
namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new Il2CppSystem.Type(typeof(T));
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        // Managed classes need no registration here.
        public static void RegisterTypeInIl2Cpp<T>() where T : class { }
    }
}
