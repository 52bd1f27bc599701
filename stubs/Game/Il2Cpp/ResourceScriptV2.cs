// Stand-in for the game's ResourceScriptV2: a breakable crate/resource; breaking it can heal, boost or pull in loot.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2Cpp
{
    public class ResourceScriptV2 : MonoBehaviour
    {
        public bool destructionRequested, healsOnDestroy, nitroOnDestroy, itemMagnetOnDestroy;
        public float healAmount = 25f;
        public bool IsHealthBox => healsOnDestroy;

        [MethodImpl(MethodImplOptions.NoInlining)] void Start() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HarvestInternal(bool runDestroyEffects, bool addToCrateCount)
        {
            if (destructionRequested) return;
            destructionRequested = true;
            var vm = GM.gm != null ? GM.gm.vm : null;
            if (healsOnDestroy && vm != null) vm.Heal(healAmount);
            Destroy(gameObject);
        }
    }
}
