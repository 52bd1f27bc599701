// Stand-in for the game's GM (game manager): run state, progress, menus, and the round start/menu/game-over hooks (game over uploads the run to the leaderboard).
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2Cpp
{
    public class GM : MonoBehaviour
    {
        // Sound references the mod touches (the low-health alarm object).
        public class Sounds : MonoBehaviour { public GameObject lowHealthAlarm; }

        public static GM gm;
        public VM vm;
        public VP startVP;
        public AM am;
        public MC mc;
        public Sounds sm;
        public bool gameplayRoundStarted, gamePaused, preRunLoadoutActive;
        public bool upgradeMenuOpen, artifactMenuOpen, vehicleUpgradeMenuOpen, tradingMenuOpen;
        public float collectedSilver, progress, gameTime, mapSize = 250f;
        public int currentLevel, currentTier;

        void Awake() { gm = this; }
        void Update() { if (gameplayRoundStarted && !gamePaused) gameTime += Time.deltaTime; }

        public bool HasActivePreRunLoadout() { return preRunLoadoutActive; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void StartRound() { preRunLoadoutActive = false; gameplayRoundStarted = true; gameTime = 0f; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void EnterMainMenu() { gamePaused = true; Time.timeScale = 0f; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void ExitMainMenu() { gamePaused = false; Time.timeScale = 1f; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void EnterGameOver()
        {
            gameplayRoundStarted = false; new Il2CppHeathen.SteamworksIntegration.LeaderboardData().UploadScore(currentLevel); if (am != null) am.EnterGameOverMode();
            // The run records and the save are written when a run ends.
            if (!PlayerPrefs.HasKey("mostGold") || collectedSilver > PlayerPrefs.GetInt("mostGold")) PlayerPrefs.SetInt("mostGold", (int)collectedSilver);
            if (!PlayerPrefs.HasKey("longestTime") || gameTime > PlayerPrefs.GetFloat("longestTime")) PlayerPrefs.SetFloat("longestTime", gameTime);
            PlayerPrefs.Save();
            if (SaveLoad.saveLoad != null) SaveLoad.saveLoad.Save();
        }
        // Overtime: the stage spawner carries on and the endless-phase spawner starts its waves.
        public void EnterOvertime() { foreach (var ws in FindObjectsOfType<WaveSpawner>(true)) { if (ws.endlessPhaseSpawner) ws.enabled = true; else ws.inOvertime = true; } }
        [MethodImpl(MethodImplOptions.NoInlining)] public void AddProgress(float amount)
        {
            progress += amount;
            while (progress >= 100f) { progress -= 100f; currentLevel++; }
        }
        public void GrantProgressLevels(int n) { currentLevel += n; }
        public void RefreshUpgradeProgressDisplay() { }
        public void TestingUtilityUpgradeVehicleTier() { AddVehicleUpgrade(false, false); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void AddNewArtifact(bool free) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void AddVehicleUpgrade(bool free, bool silent) { currentTier++; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void HandleFocusLoss() { if (gameplayRoundStarted && !gamePaused) EnterMainMenu(); }
        void OnApplicationFocus(bool focus) { if (!focus) HandleFocusLoss(); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnApplicationPause(bool paused) { if (paused) HandleFocusLoss(); }
    }
}
