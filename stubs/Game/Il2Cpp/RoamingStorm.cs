// Stand-in for the game's RoamingStorm: a storm drifting across the stage that hurts the player inside it at intervals.
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2Cpp
{
    public class RoamingStorm : MonoBehaviour
    {
        public float radius = 15f, damage = 3f, interval = 1f, speed = 2f;
        public Vector3 drift = Vector3.forward;

        void Start() { StartCoroutine(new _DealDamageRoutine_d__31(0) { __4__this = this }); }
        void Update() { transform.position += drift.normalized * speed * Time.deltaTime; }

        public sealed class _DealDamageRoutine_d__31 : IEnumerator
        {
            public int __1__state;
            public object __2__current;
            public RoamingStorm __4__this;
            public _DealDamageRoutine_d__31(int state) { __1__state = state; }
            public object Current => __2__current;
            public void Reset() { }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public bool MoveNext()
            {
                var s = __4__this;
                if (s == null) return false;
                var vm = GM.gm != null ? GM.gm.vm : null;
                if (__1__state > 0 && vm != null && !vm.dead && (vm.transform.position - s.transform.position).magnitude <= s.radius)
                    vm.TakeDamage(s.damage, 0, false);
                __1__state = 1;
                __2__current = new WaitForSeconds(s.interval);
                return true;
            }
        }
    }
}
