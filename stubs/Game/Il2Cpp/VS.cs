// Stand-in for the game's VS: the player's vehicle skin (the holder its visible parts hang from).
using System;
using UnityEngine;

namespace Il2Cpp
{
    public class VS : MonoBehaviour
    {
        public Transform skinHolder;
        public bool vehicleUpgradeAnimationActive;
    }
}
