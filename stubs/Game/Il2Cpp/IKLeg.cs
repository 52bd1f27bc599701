// Stand-in for the game's IKLeg (procedural leg on an enemy model): only its presence is checked.
using System;
using UnityEngine;

namespace Il2Cpp
{
    public class IKLeg : MonoBehaviour
    {
    }
}
