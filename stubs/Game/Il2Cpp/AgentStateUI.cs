// Stand-in for the game's AgentStateUI (an agent's health bar).
using System;
using UnityEngine;

namespace Il2Cpp
{
    public class AgentStateUI : MonoBehaviour
    {
        public float shown = 1f;

        public void UpdateDisplay(float fraction) { shown = Mathf.Clamp01(fraction); }
    }
}
