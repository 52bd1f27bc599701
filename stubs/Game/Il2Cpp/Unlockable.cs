// Stand-in for the game's Unlockable: an item that can be unlocked in the save, identified by a number.
using System;
using UnityEngine;

namespace Il2Cpp
{
    public class Unlockable : MonoBehaviour
    {
        public int unlockableID;
    }
}
