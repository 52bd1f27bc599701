// Stand-in for the game's ModuleSelection: the pools of module prefabs offered as picks and the vehicle bases per tier.
using System;
using UnityEngine;
using Il2CppSystem.Collections.Generic;

namespace Il2Cpp
{
    public class ModuleSelection : MonoBehaviour
    {
        public VM vm;
        public List<GameObject> baseModulePrefabPool = new List<GameObject>(), baseModulePrefabEternalPool = new List<GameObject>();
        public List<GameObject> vehicleBasesPrefabsTier2 = new List<GameObject>(), vehicleBasesPrefabsTier3 = new List<GameObject>(),
            vehicleBasesPrefabsTier4 = new List<GameObject>(), vehicleBasesPrefabsTier5 = new List<GameObject>();
    }
}
