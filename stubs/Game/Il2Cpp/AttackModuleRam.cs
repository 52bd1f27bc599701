// Stand-in for the game's AttackModuleRam (ramming attack module): a trigger hit and a ram routine run as an iterator.
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2Cpp
{
    public class AttackModuleRam : AttackModule
    {
        public float damage = 10f;

        [MethodImpl(MethodImplOptions.NoInlining)] public void OnTriggerEnter(Collider other)
        {
            if (other != null && GM.gm != null && GM.gm.vm != null && other.GetComponentInParent<VM>() != null) StartCoroutine(new _RammProcess_d__24(0) { __4__this = this });
        }

        // Compiler-style iterator of the ram routine: hurts the player once.
        public sealed class _RammProcess_d__24 : IEnumerator
        {
            public int __1__state;
            public object __2__current;
            public AttackModuleRam __4__this;
            public _RammProcess_d__24(int state) { __1__state = state; }
            public object Current => __2__current;
            [MethodImpl(MethodImplOptions.NoInlining)] public bool MoveNext()
            {
                if (__1__state != 0) return false;
                __1__state = -1;
                if (GM.gm != null && GM.gm.vm != null) GM.gm.vm.TakeDamage(__4__this.damage, 0, false);
                return false;
            }
            public void Reset() { }
        }
    }
}
