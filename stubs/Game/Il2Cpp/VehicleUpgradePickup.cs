// Stand-in for the game's VehicleUpgradePickup: an upgrade pad lying on the stage.
using System;
using UnityEngine;

namespace Il2Cpp
{
    public class VehicleUpgradePickup : MonoBehaviour
    {
    }
}
