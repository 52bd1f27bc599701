// Stand-in for the game's DamageZoneSimple (hazard area): hurts the player each frame while in reach.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2Cpp
{
    public class DamageZoneSimple : MonoBehaviour
    {
        public float radius = 5f, damagePerSecond = 10f;

        [MethodImpl(MethodImplOptions.NoInlining)] public void Update()
        {
            var vm = GM.gm != null ? GM.gm.vm : null;
            if (vm == null || vm.dead) return;
            if (Vector3.Distance(vm.transform.position, transform.position) <= radius)
                vm.TakeDamage(damagePerSecond * Time.deltaTime, 0, false);
        }
    }
}
