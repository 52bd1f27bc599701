// Stand-in for the game's UnitPlow: an enemy's plow that hurts the player at intervals while touching it.
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2Cpp
{
    public class UnitPlow : MonoBehaviour
    {
        public float damage = 4f, interval = 0.5f;
        public bool playerInside;
        Coroutine routine;

        static bool IsPlayer(Collider other)
        {
            var vm = GM.gm != null ? GM.gm.vm : null;
            return other != null && vm != null && other.GetComponentInParent<VM>() == vm;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTriggerEnter(Collider other)
        {
            if (!IsPlayer(other) || playerInside) return;
            playerInside = true;
            routine = StartCoroutine(new _PlayerDamage_d__22(0) { __4__this = this });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTriggerExit(Collider other)
        {
            if (!IsPlayer(other)) return;
            playerInside = false;
            if (routine != null) { StopCoroutine(routine); routine = null; }
        }

        public sealed class _PlayerDamage_d__22 : IEnumerator
        {
            public int __1__state;
            public object __2__current;
            public UnitPlow __4__this;
            public _PlayerDamage_d__22(int state) { __1__state = state; }
            public object Current => __2__current;
            public void Reset() { }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public bool MoveNext()
            {
                var p = __4__this;
                if (p == null || !p.playerInside) return false;
                var vm = GM.gm != null ? GM.gm.vm : null;
                if (vm != null && !vm.dead) vm.TakeDamage(p.damage, 0, false);
                __1__state = 1;
                __2__current = new WaitForSeconds(p.interval);
                return true;
            }
        }
    }
}
