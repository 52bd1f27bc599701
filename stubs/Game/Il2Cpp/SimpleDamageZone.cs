// Stand-in for the game's SimpleDamageZone: a hazard area that hurts the player at intervals while the player is inside.
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2Cpp
{
    public class SimpleDamageZone : MonoBehaviour
    {
        public float radius = 5f, damage = 5f, interval = 1f;

        void Start() { StartCoroutine(new _PlayerDamage_d__23(0) { __4__this = this }); }

        public bool PlayerInside(VM vm) => vm != null && !vm.dead && (vm.transform.position - transform.position).magnitude <= radius;

        public sealed class _PlayerDamage_d__23 : IEnumerator
        {
            public int __1__state;
            public object __2__current;
            public SimpleDamageZone __4__this;
            public _PlayerDamage_d__23(int state) { __1__state = state; }
            public object Current => __2__current;
            public void Reset() { }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public bool MoveNext()
            {
                var z = __4__this;
                if (z == null) return false;
                var vm = GM.gm != null ? GM.gm.vm : null;
                if (__1__state > 0 && z.PlayerInside(vm)) vm.TakeDamage(z.damage, 0, false);
                __1__state = 1;
                __2__current = new WaitForSeconds(z.interval);
                return true;
            }
        }
    }
}
