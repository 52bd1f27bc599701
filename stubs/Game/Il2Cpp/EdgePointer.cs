// Stand-in for the game's EdgePointer (HUD arrow at the screen edge): its image.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Il2Cpp
{
    public class EdgePointer : MonoBehaviour
    {
        public Image image;
    }
}
