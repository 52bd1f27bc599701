// Stand-in for the game's Boss (marks an agent as a boss): the boss banner it reports to.
using System;
using UnityEngine;

namespace Il2Cpp
{
    public class Boss : MonoBehaviour
    {
        public BossUI bossUI;
    }
}
