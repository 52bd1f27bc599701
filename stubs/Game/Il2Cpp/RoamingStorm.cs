// Stand-in for the game's RoamingStorm (a storm drifting across the stage): only what the mod's patches name; no scene here places one.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2Cpp
{
    public class RoamingStorm : MonoBehaviour
    {
        public sealed class _DealDamageRoutine_d__31
        {
            public RoamingStorm __4__this;
            [MethodImpl(MethodImplOptions.NoInlining)] public bool MoveNext() => false;
        }
    }
}
