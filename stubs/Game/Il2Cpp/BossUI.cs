// Stand-in for the game's BossUI (boss banner): the boss name and its arrival.
using System;
using Il2CppTMPro;
using UnityEngine;

namespace Il2Cpp
{
    public class BossUI : MonoBehaviour
    {
        public string bossName = "";
        public TextMeshProUGUI bossNameText, spawnTimeText;

        public void BossArrived() { if (bossNameText != null) bossNameText.text = bossName; }
    }
}
