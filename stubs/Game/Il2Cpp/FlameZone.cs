// Stand-in for the game's FlameZone (fire hazard): a periodic damage tick on the player in reach, which sets it burning.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2Cpp
{
    public class FlameZone : MonoBehaviour
    {
        public float radius = 4f, damage = 5f, interval = 0.5f, burn = 2f;
        float next;

        void Update() { if (Time.time >= next) { next = Time.time + interval; DamageTick(); } }

        [MethodImpl(MethodImplOptions.NoInlining)] public void DamageTick()
        {
            var vm = GM.gm != null ? GM.gm.vm : null;
            if (vm != null && !vm.dead && Vector3.Distance(vm.transform.position, transform.position) <= radius)
            { vm.TakeDamage(damage, 0, false); vm.OnBurn(burn); }
        }
    }
}
