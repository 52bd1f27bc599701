// Stand-in for the game's VehicleModuleTransfer: takes the installed modules off a vehicle and mounts them on the current one.
using System;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSystem.Collections.Generic;

namespace Il2Cpp
{
    public static class VehicleModuleTransfer
    {
        public static List<Module2> DetachInstalledModules(VM vm, Transform parkUnder, Il2CppReferenceArray<Module2> keepOn)
        {
            var list = new List<Module2>();
            if (vm == null) return list;
            foreach (var m in vm.allModules2.ToArray())
            {
                if (m == null) continue;
                bool keep = false;
                if (keepOn != null) for (int i = 0; i < keepOn.Length; i++) if (keepOn[i] == m) keep = true;
                if (keep) continue;
                m.DeleteModule();
                m.transform.SetParent(parkUnder, true);
                list.Add(m);
            }
            vm.RebuildModuleSlotUsage();
            return list;
        }

        public static void MountModulesOnCurrentVehicle(List<Module2> modules, bool rebuildSlots)
        {
            if (modules == null) return;
            foreach (var m in modules) if (m != null) m.InstallModule(false, rebuildSlots);
        }
    }
}
