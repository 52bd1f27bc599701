// Stand-in for the game's DamageZoneSimple (a hazard area that hurts each frame): only what the mod's patches name; no scene here places one.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2Cpp
{
    public class DamageZoneSimple : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public void Update() { }
    }
}
