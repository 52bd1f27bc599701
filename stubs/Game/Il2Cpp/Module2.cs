// Stand-in for the game's Module2: a module (weapon, captain, crew) mounted on the player's vehicle, with its slot kinds.
using System;
using UnityEngine;

namespace Il2Cpp
{
    public class Module2 : MonoBehaviour
    {
        public enum SlotKind { None, Front, Side, Back, Top, Captain, Crew }

        public string moduleName, moduleID;
        public Sprite displayImage;
        public bool frontSlot, sideSlot, backSlot, topSlot, captainSlot, crewSlot;
        public bool legendaryA, legendaryB;
        public SlotKind mountedSlotKind;
        public int sizeLevel;

        VM Vehicle => GM.gm != null ? GM.gm.vm : null;

        public void InstallModule(bool playEffects, bool rebuildSlots)
        {
            var vm = Vehicle;
            if (vm == null) return;
            vm.RebuildModuleSlotUsage();
            var kind = captainSlot ? SlotKind.Captain : crewSlot ? SlotKind.Crew : vm.FreeSlotFor(this);
            if (kind == SlotKind.None) return;
            mountedSlotKind = kind;
            transform.SetParent(vm.transform, true);
            if (!vm.allModules2.Contains(this)) vm.allModules2.Add(this);
            if (rebuildSlots) vm.RebuildModuleSlotUsage();
        }

        public void DeleteModule()
        {
            var vm = Vehicle;
            if (vm != null) vm.allModules2.Remove(this);
            mountedSlotKind = SlotKind.None;
        }

        public void UpgradeModuleSize() { sizeLevel++; }
    }
}
