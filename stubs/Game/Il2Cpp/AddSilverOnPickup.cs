// Stand-in for the game's AddSilverOnPickup (silver pickup): adds its amount to the run's silver.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2Cpp
{
    public class AddSilverOnPickup : MonoBehaviour
    {
        public float amount = 1f;

        [MethodImpl(MethodImplOptions.NoInlining)] public void AddSilver() { if (GM.gm != null) GM.gm.collectedSilver += amount; }
    }
}
