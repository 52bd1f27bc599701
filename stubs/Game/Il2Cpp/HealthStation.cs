// Stand-in for the game's HealthStation (healing pad).
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2Cpp
{
    public class HealthStation : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)] void Start() { }
    }
}
