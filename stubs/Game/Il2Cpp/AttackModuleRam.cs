// Stand-in for the game's AttackModuleRam (a ramming attack module): only what the mod's patches name; no scene here places one.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2Cpp
{
    public class AttackModuleRam : AttackModule
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnTriggerEnter(Collider other) { }

        public sealed class _RammProcess_d__24
        {
            public AttackModuleRam __4__this;
            [MethodImpl(MethodImplOptions.NoInlining)] public bool MoveNext() => false;
        }
    }
}
