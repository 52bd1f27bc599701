// Stand-in for the game's SpiderLegController: the older leg controller of walking vehicles (only counted by src/).
using System;
using UnityEngine;

namespace Il2Cpp
{
    public class SpiderLegController : MonoBehaviour
    {
    }
}
