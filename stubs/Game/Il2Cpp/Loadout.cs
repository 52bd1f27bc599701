// Stand-in for the game's Loadout (pre-run loadout screen): Go starts the round.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2Cpp
{
    public class Loadout : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)] void OnEnable() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void Go() { if (GM.gm == null) return; GM.gm.StartRound(); if (GM.gm.gameplayRoundStarted) gameObject.SetActive(false); }
    }
}
