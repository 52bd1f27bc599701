// Stand-in for the game's MC: the in-run HUD controller (swarm banners, boss bar reveal, low-health vignette, overtime question).
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace Il2Cpp
{
    public class MC : MonoBehaviour
    {
        public GameObject swarmWarningBanner, swarmBanner, overtimeQuestion;
        public BossUI bossUI;
        public Image lowHealthVignette;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSwarmEventWarning() { if (swarmWarningBanner != null) swarmWarningBanner.SetActive(true); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSwarmEvent()
        {
            if (swarmWarningBanner != null) swarmWarningBanner.SetActive(false);
            if (swarmBanner != null) swarmBanner.SetActive(true);
        }

        public void BeginBossSpawnUIReveal() { }
        public void CompleteBossSpawnUIReveal() { if (bossUI != null) bossUI.gameObject.SetActive(true); }
    }
}
