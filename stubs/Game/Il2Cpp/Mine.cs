// Stand-in for the game's Mine: a placed explosive with its look and detonation effect.
using System;
using UnityEngine;

namespace Il2Cpp
{
    public class Mine : MonoBehaviour
    {
        public GameObject skin, detonationEffect;
    }
}
