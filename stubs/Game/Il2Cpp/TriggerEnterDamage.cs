// Stand-in for the game's TriggerEnterDamage: a hazard that hurts the player once on touch.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2Cpp
{
    public class TriggerEnterDamage : MonoBehaviour
    {
        public float damage = 10f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTriggerEnter(Collider other)
        {
            var vm = GM.gm != null ? GM.gm.vm : null;
            if (other != null && vm != null && other.GetComponentInParent<VM>() == vm) vm.TakeDamage(damage, 0, false);
        }
    }
}
