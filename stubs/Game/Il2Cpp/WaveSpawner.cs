// Stand-in for the game's WaveSpawner: the stage clock; spawns enemy waves around the player, the swarm and the boss.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2Cpp
{
    public class WaveSpawner : MonoBehaviour
    {
        public GameObject enemyPrefab, bossPrefab;
        public Agent stageBoss;
        public bool endlessPhaseSpawner, bossSpawned, bossFightActive, inOvertime;
        public float gameTime, bossSpawnTime = 300f, bossCountdown, swarmTime = 180f;
        public float waveInterval = 20f, nextWaveTime = 5f, spawnDistance = 30f;
        public int baseSpawnCount = 3;
        bool swarmWarned, swarmDone;

        [MethodImpl(MethodImplOptions.NoInlining)]
        void Update()
        {
            var gm = GM.gm;
            if (gm == null || !gm.gameplayRoundStarted) return;
            gameTime += Time.deltaTime;
            if (gameTime >= nextWaveTime) { nextWaveTime = gameTime + waveInterval; SpawnWave(); }
            if (!swarmWarned && gameTime >= swarmTime - 10f) { swarmWarned = true; if (gm.mc != null) gm.mc.OnSwarmEventWarning(); }
            if (!swarmDone && gameTime >= swarmTime) { swarmDone = true; if (gm.mc != null) gm.mc.OnSwarmEvent(); SpawnGlobalWave(); }
            if (!bossSpawned && bossPrefab != null && gameTime >= bossSpawnTime) SpawnBoss();
            // The final boss beaten: the boss bar goes and the game asks whether to go on into overtime.
            if (bossFightActive && (stageBoss == null || stageBoss.declaredDead))
            {
                bossFightActive = false;
                if (gm.mc != null && gm.mc.bossUI != null) gm.mc.bossUI.gameObject.SetActive(false);
                if (gm.mc != null && gm.mc.overtimeQuestion != null) gm.mc.overtimeQuestion.SetActive(true);
            }
            if (!endlessPhaseSpawner) UpdateBossCountdownUI();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int CalculateSpawnCount(int baseCount, float countMultiplier) => Mathf.Max(1, Mathf.RoundToInt(baseCount * countMultiplier));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnWave() { Wave(spawnDistance); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnWaveWithDistanceOverride(float distance) { Wave(distance); }

        void Wave(float distance)
        {
            if (enemyPrefab == null) return;
            int n = CalculateSpawnCount(baseSpawnCount, 1f);
            for (int i = 0; i < n; i++) SpawnAt(enemyPrefab, Around(distance, 360f * i / n));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnGlobalWave()
        {
            if (enemyPrefab == null) return;
            int n = CalculateSpawnCount(baseSpawnCount * 3, 1f);
            for (int i = 0; i < n; i++) SpawnAt(enemyPrefab, Around(spawnDistance * 1.5f, 360f * i / n));
        }

        public void UpdateBossCountdownUI()
        {
            bossCountdown = Mathf.Max(0f, bossSpawnTime - gameTime);
            var ui = GM.gm != null && GM.gm.mc != null ? GM.gm.mc.bossUI : null;
            if (ui != null && ui.spawnTimeText != null) ui.spawnTimeText.text = bossSpawned ? "" : $"Boss in {(int)bossCountdown / 60}:{(int)bossCountdown % 60:00}";
        }

        // The boss arrives: spawned ahead of the player, with its banner revealed.
        public void SpawnBoss()
        {
            if (bossSpawned || bossPrefab == null) return;
            bossSpawned = bossFightActive = true;
            stageBoss = SpawnAt(bossPrefab, Around(spawnDistance, 0f));
            var mc = GM.gm != null ? GM.gm.mc : null;
            if (mc == null) return;
            mc.BeginBossSpawnUIReveal(); mc.CompleteBossSpawnUIReveal();
            if (mc.bossUI != null) { mc.bossUI.bossName = stageBoss != null ? stageBoss.agentName : ""; mc.bossUI.BossArrived(); }
        }

        Vector3 Around(float distance, float angle)
        {
            var vm = GM.gm != null ? GM.gm.vm : null;
            Vector3 c = vm != null ? vm.transform.position : transform.position;
            return c + Quaternion.Euler(0f, angle, 0f) * Vector3.forward * distance;
        }

        Agent SpawnAt(GameObject prefab, Vector3 pos)
        {
            var a = Instantiate(prefab, pos, Quaternion.identity).GetComponent<Agent>();
            if (a != null && GM.gm != null && GM.gm.am != null) GM.gm.am.AddAgent(a);
            return a;
        }
    }
}
