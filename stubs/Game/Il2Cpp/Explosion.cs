// Stand-in for the game's Explosion (a blast): only what the mod's patches name; no scene here places one.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2Cpp
{
    public class Explosion : MonoBehaviour
    {
        public sealed class _ExplosionProcess_d__19
        {
            public Explosion __4__this;
            [MethodImpl(MethodImplOptions.NoInlining)] public bool MoveNext() => false;
        }
    }
}
