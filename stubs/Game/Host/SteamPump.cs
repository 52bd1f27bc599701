// Stand-in for the game's per-frame Steam callback pump, when the Steam stand-in offers one.
using System;

namespace Host
{
    public static class SteamPump
    {
        public static Action Find()
        {
            var m = typeof(SteamPump).Assembly.GetType("Il2CppSteamworks.SteamAPI")?.GetMethod("RunCallbacks", Type.EmptyTypes);
            return m == null ? null : (Action)Delegate.CreateDelegate(typeof(Action), m);
        }
    }
}
