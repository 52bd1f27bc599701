// Stand-in for the game's AgentVehicleSkin (an enemy vehicle's visual body): sits down and stands up.
using System;
using UnityEngine;

namespace Il2Cpp
{
    public class AgentVehicleSkin : MonoBehaviour
    {
        public AgentVehicle av;

        public void SitDown() { if (av != null) av.sitting = true; }
        public void StandUp() { if (av != null) av.sitting = false; }
    }
}
