// Stand-in for the game's AttractionZone (leaching zone): its iterator drains the player in reach every interval.
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2Cpp
{
    public class AttractionZone : MonoBehaviour
    {
        public float radius = 10f, damage = 2f, interval = 1f;

        void Start() { StartCoroutine(new _LeachingPlayer_d__20(0) { __4__this = this }); }

        // Compiler-style iterator of the leaching loop: one drain per step, then waits.
        public sealed class _LeachingPlayer_d__20 : IEnumerator
        {
            public int __1__state;
            public object __2__current;
            public AttractionZone __4__this;
            public _LeachingPlayer_d__20(int state) { __1__state = state; }
            public object Current => __2__current;
            [MethodImpl(MethodImplOptions.NoInlining)] public bool MoveNext()
            {
                var z = __4__this;
                if (__1__state < 0 || z == null) return false;
                __1__state = 1;
                var vm = GM.gm != null ? GM.gm.vm : null;
                if (vm != null && !vm.dead && Vector3.Distance(vm.transform.position, z.transform.position) <= z.radius)
                    vm.TakeDamage(z.damage, 0, false);
                __2__current = new WaitForSeconds(z.interval);
                return true;
            }
            public void Reset() { }
        }
    }
}
