// Stand-in for the game's BiomeData (a zone's data asset): id and display name.
using System;
using UnityEngine;

namespace Il2Cpp
{
    public class BiomeData : UnityEngine.Object
    {
        public string biomeID = "", biomeName = "";
    }
}
