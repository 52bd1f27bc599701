// Stand-in for the game's Harvester (the player's coin-gathering part): its item collector.
using System;
using UnityEngine;

namespace Il2Cpp
{
    public class Harvester : MonoBehaviour
    {
        public ItemCollectorV2 icv2;
    }
}
