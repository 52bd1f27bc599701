// Stand-in for the game's MaxHealthBonus: a pickup the mod's registry finds when it starts.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2Cpp
{
    public class MaxHealthBonus : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)] void Start() { }
    }
}
