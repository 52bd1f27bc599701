// Stand-in for the game's OverworldLevel: a zone marker on the zone map, with its zone data and title.
using System;
using UnityEngine;
using Il2CppTMPro;

namespace Il2Cpp
{
    public class OverworldLevel : MonoBehaviour
    {
        public BiomeData biomeData;
        public TMP_Text titleText;

        public void Select() { if (OverworldManager.OM != null) OverworldManager.OM.currentZone = biomeData; }
    }
}
