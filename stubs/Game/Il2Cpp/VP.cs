// Stand-in for the game's VP: a vehicle base (chassis) prefab with its module mount points.
using System;
using UnityEngine;
using Il2CppSystem.Collections.Generic;

namespace Il2Cpp
{
    public class VP : MonoBehaviour
    {
        public List<Transform> captainSlot = new List<Transform>(), topSlot = new List<Transform>(), frontSlot = new List<Transform>(),
            sideSlotLeft = new List<Transform>(), sideSlotRight = new List<Transform>(), backSlot = new List<Transform>();

        // Makes this base the current vehicle's chassis (replacing the old one).
        public void ApplyVehicleBase(bool playEffects, int tier, bool keepHealth)
        {
            var vm = GM.gm != null ? GM.gm.vm : null;
            if (vm == null) return;
            var old = vm.vp;
            transform.SetParent(vm.transform, false);
            transform.localPosition = Vector3.zero; transform.localRotation = Quaternion.identity;
            vm.vp = this;
            if (old != null && old != this) Destroy(old.gameObject);
            if (!keepHealth) vm.currentHP = vm.maxHP;
        }

        public void ActivateSpawnEffect() { }
    }
}
