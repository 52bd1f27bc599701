// Stand-in for the game's SimpleDamageZone (a hazard area that hurts at intervals): only what the mod's patches name; no scene here places one.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2Cpp
{
    public class SimpleDamageZone : MonoBehaviour
    {
        public sealed class _PlayerDamage_d__23
        {
            public SimpleDamageZone __4__this;
            [MethodImpl(MethodImplOptions.NoInlining)] public bool MoveNext() => false;
        }
    }
}
