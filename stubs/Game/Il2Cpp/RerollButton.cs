// Stand-in for the game's RerollButton: the button in the pick menus that rerolls the offer (its label shows the count left).
using System;
using UnityEngine;

namespace Il2Cpp
{
    public class RerollButton : MonoBehaviour
    {
    }
}
