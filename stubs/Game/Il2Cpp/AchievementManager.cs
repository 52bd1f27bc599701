// Stand-in for the game's AchievementManager (platform achievements): a behaviour the mod switches off in arcade mode.
using System;
using UnityEngine;

namespace Il2Cpp
{
    public class AchievementManager : MonoBehaviour
    {
    }
}
