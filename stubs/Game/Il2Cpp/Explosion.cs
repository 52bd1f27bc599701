// Stand-in for the game's Explosion (a blast): on start, its iterator hurts the player in reach once.
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2Cpp
{
    public class Explosion : MonoBehaviour
    {
        public float radius = 8f, damage = 20f;

        void Start() { StartCoroutine(new _ExplosionProcess_d__19(0) { __4__this = this }); }

        // Compiler-style iterator of the blast.
        public sealed class _ExplosionProcess_d__19 : IEnumerator
        {
            public int __1__state;
            public object __2__current;
            public Explosion __4__this;
            public _ExplosionProcess_d__19(int state) { __1__state = state; }
            public object Current => __2__current;
            [MethodImpl(MethodImplOptions.NoInlining)] public bool MoveNext()
            {
                if (__1__state != 0) return false;
                __1__state = -1;
                var vm = GM.gm != null ? GM.gm.vm : null;
                var e = __4__this;
                if (vm != null && !vm.dead && e != null && Vector3.Distance(vm.transform.position, e.transform.position) <= e.radius)
                    vm.TakeDamage(e.damage, 0, false);
                return false;
            }
            public void Reset() { }
        }
    }
}
