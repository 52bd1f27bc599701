using System.IO.Compression;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Il2Cpp;
using Il2CppInterop.Runtime;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;
using MelonLoader;

namespace WanderNet
{
    // ---------------------------------------------------------------------
    // Wire protocol
    // ---------------------------------------------------------------------
    public enum Msg : byte
    {
        Hello = 1, Welcome = 2, Roster = 3,
        StartRun = 4, StartRound = 5,
        PState = 6,
        ReturnToMenu = 7,
        Chat = 8,
        // overworld runtime sync
        ASpawn = 10,
        AStates = 11,
        ADespawn = 12,
        ADamage = 13,
        AAbsorbed = 14,
        CSpawn = 20,
        CRemove = 21,
        CCollect = 22,
        Ping = 30,
        /// <summary>
        /// Sent again until the snapshot is complete.
        /// </summary>
        ReqSync = 31,     // guest asks host for the world snapshot (retried until complete)
        PlayerHit = 35,
        Look = 36,
        /// <summary>
        /// Numbered out of declaration order; only the value counts on the wire.
        /// </summary>
        Probe = 32,
        ProbeAck = 33,
        RateSet = 34,      // host assigns us message-rate classes
        ReqAgent = 37,
        ToOverworld = 40,
        ToMenu = 41,
        Ready = 42,
        LoadoutReady = 43,   // final run selections are locked
        Suggest = 44,        // overworld biome vote
        Kicked = 45,         // kicked by host
        PlayerFx = 46,       // host: a status effect or push on a guest's stand-in, applied by that guest
        Stage = 47,          // host streams stage timer + gameTime for guest sync
        Proj = 48,           // projectile spawned by a player's weapons
        LookAnim = 49,       // a player's look parts in motion
        LoadState = 50,        // streamed "Loading..."/"Syncing" overlay (no freeze)
        SyncBegin = 51,        // host: load the world -> snapshot; held in Wait (LAG) until Done
        SyncDone = 52,         // guest: snapshot applied, ready to start
        GateState = 53,        // host: everyone done, start picks; gates LAG off
        TeamOver = 54,         // host: the WHOLE TEAM died -> run over for everyone
        AFx = 55,              // enemy effect through the host's own machinery (eye laser)
        ResBreak = 56,         // boxes broken on one peer, by position, so every peer breaks the same ones
        UiEvent = 57,                 // host: the boss wave banner, replayed on every guest
        Loot = 58,             // host: guest's loot roll result so everyone gets the same weapon/relic
        ModeSet = 59,          // host: Endless/FinalBosses mode so guests' vanilla UI shows the right timer
        Score = 60,            // host: per-player scores so every client's leaderboard shows the team
        SpawnAt = 61,
        BotShot = 62,          // host: a bot fired, so guests draw its bolt too
        Magnet = 63,           // host: the pickup magnet (and the healing orb it pulls) for the whole team
        BugMark = 64,          // guest: a tester's bug-report mark, collected on the host
        ArcadeSet = 65,
    }

    public static class Stats
    {
        /// <summary>
        /// Only the host's inventory sync fills these.
        /// </summary>
        public static int CoinsCollected, CoinsSeen;  // filled by the host's inventory sync
    }
}
