// Stand-in for Il2CppInterop.Runtime's class injection (interop layer).
namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        // Managed classes need no registration here.
        public static void RegisterTypeInIl2Cpp<T>() where T : class { }
    }
}
