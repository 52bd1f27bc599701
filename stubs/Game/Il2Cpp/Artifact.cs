// Stand-in for the game's Artifact (a relic object, owned while it exists): its icon and rarity.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Il2Cpp
{
    public class Artifact : MonoBehaviour
    {
        public Image icon;
        public bool rare;
    }
}
