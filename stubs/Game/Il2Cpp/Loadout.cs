// Stand-in for the game's Loadout (pre-run loadout screen): shows how much of the save is unlocked; Go starts the round.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using Il2CppTMPro;

namespace Il2Cpp
{
    public class Loadout : MonoBehaviour
    {
        public TMP_Text unlockedText;

        [MethodImpl(MethodImplOptions.NoInlining)] void OnEnable() { }
        void Update()
        {
            var s = SaveLoad.saveLoad != null ? SaveLoad.saveLoad.saveGame : null;
            if (unlockedText != null && s != null) unlockedText.text = $"Unlocked: {s.unlockedIDs.Count} items, {s.unlockedBiomeIDs.Count} zones";
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public void Go() { if (GM.gm == null) return; GM.gm.StartRound(); if (GM.gm.gameplayRoundStarted) gameObject.SetActive(false); }
    }
}
