// Stand-in for the game's AttractionZone (a leaching zone): only what the mod's patches name; no scene here places one.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2Cpp
{
    public class AttractionZone : MonoBehaviour
    {
        public sealed class _LeachingPlayer_d__20
        {
            public AttractionZone __4__this;
            [MethodImpl(MethodImplOptions.NoInlining)] public bool MoveNext() => false;
        }
    }
}
