// Stand-in for the game's MaxHealthBonus: a pickup that raises the vehicle's maximum health.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2Cpp
{
    public class MaxHealthBonus : MonoBehaviour
    {
        public float bonus = 20f;

        [MethodImpl(MethodImplOptions.NoInlining)] void Start() { }

        public void Collect()
        {
            var vm = GM.gm != null ? GM.gm.vm : null;
            if (vm != null) { vm.maxHP += bonus; vm.currentHP += bonus; }
            Destroy(gameObject);
        }
    }
}
