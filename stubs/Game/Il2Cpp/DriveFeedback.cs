// Stand-in for the game's DriveFeedback (the player vehicle's feedback effects): the magnet pull effect.
using System;
using UnityEngine;

namespace Il2Cpp
{
    public class DriveFeedback : MonoBehaviour
    {
        public int magnetEffects;

        public void StartMagnetEffect() { magnetEffects++; }
    }
}
