// Stand-in for the game's attack module base (a weapon on a vehicle or structure): the rigidbody it aims at.
using System;
using UnityEngine;

namespace Il2Cpp
{
    public class AttackModule : MonoBehaviour
    {
        public Rigidbody target;
    }
}
