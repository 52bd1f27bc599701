// Stand-in for the game's UnitPlow (an enemy's plow that hurts on touch): only what the mod's patches name; no scene here places one.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2Cpp
{
    public class UnitPlow : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnTriggerEnter(Collider other) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnTriggerExit(Collider other) { }

        public sealed class _PlayerDamage_d__22
        {
            public UnitPlow __4__this;
            [MethodImpl(MethodImplOptions.NoInlining)] public bool MoveNext() => false;
        }
    }
}
