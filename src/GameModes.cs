/*
 * Tracks the co-op game mode and runs the Endless survival variant. The host picks a mode with
 * Cycle and sends it as a ModeSet message, Handle applies it on receivers, and OnSessionEnded
 * falls back to Campaign once no session is active. During an Endless run, Tick marks the round
 * start and shows the entry toast once. It also hides the game's overtime question, and the host
 * then enters overtime and broadcasts a flagged ModeSet. OnSceneLoaded clears this per-scene
 * state, and the spawn-count patch scales wave sizes by player count on the host.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2Cpp;

namespace WanderNet;

public static class GameModes
{
    public const byte Campaign = 0;
    public const byte Endless = 1;
    public const string ClosedText = "Closed for private testing";
    public const int MaxLiveEnemies = 220;

    public static byte Current = Campaign;
    static readonly string[] names = { "CAMPAIGN", "ENDLESS SURVIVAL" };
    public static bool SurvivalClosed = true;
    public static byte Castles = 10;
    public static int Scaled;
    static readonly Dictionary<IntPtr, float> scaledTo = new Dictionary<IntPtr, float>();
    public static float RoundStartT = -1f;
    static float bossDownT = -1f;
    static bool entered;
    public static int Overtimes;
    static bool overtimeStarted;

    /// <summary>
    /// Any value past the end of names, such as 2, gives "?" instead of throwing.
    /// </summary>
    public static string Name(byte m) => m >= names.Length ? "?" : names[m];

    /// <summary>
    /// This needs a live session, so Current can still hold Endless outside one while this stays
    /// false.
    /// </summary>
    public static bool IsEndless => Session.Active && Current == Endless;

    public static bool Entered => entered;

    public static void CycleCastles()
    {
        // Steps 3 → 6 → 10 → 3; any other stored value, such as one set through SetCastles,
        // restarts the cycle at 3.
        Castles = (byte)(Castles == 3 ? 6 : Castles == 6 ? 10 : 3);
        Session.L($"Survival castles: {Castles}");
    }

    public static void SetCastles(byte n)
    {
        Castles = n;
        Session.L($"Survival castles: {Castles}");
    }

    // host only: step to the next mode and tell everyone
    public static void Cycle()
    {
        if (!Session.IsHost) return;
        // While survival is closed the host is held on Campaign and nothing is broadcast, so peers
        // keep the mode they last received.
        if (SurvivalClosed)
        {
            Current = Campaign;
            Mod.Toast("PvE Survival: " + ClosedText, 3f);
            return;
        }
        // Wraps around names, so with two modes Campaign and Endless alternate.
        Current = (byte)((Current + 1) % names.Length);
        Session.L("Game mode: " + Name(Current));
        Broadcast();
    }

    static W ModeMsg()
    {
        // The body is a single mode byte; OvertimeMsg uses the same message kind with an extra
        // flag byte of 1.
        W w = new W(Msg.ModeSet, 0);
        w.b.Write(Current);
        return w;
    }

    public static void Broadcast()
    {
        if (Session.IsHost) Session.Broadcast(ModeMsg().Bytes(), true, 255, false);
    }

    public static void SendTo(int peer)
    {
        byte[] data = ModeMsg().Bytes();
        Net.Send(peer, true, data, data.Length);
    }

    public static void Handle(R r)
    {
        byte mode = r.b.ReadByte();
        // A message that repeats the current mode skips the log and toast, so the flagged overtime
        // resend does not announce the mode again.
        if (mode != Current)
        {
            Current = mode;
            Session.L("Host set the game mode: " + Name(mode));
            Mod.Toast("Game mode: " + Name(mode), 4f);
        }
        // The flag is read inside a try so that a message carrying only the mode byte is still
        // handled without error.
        try
        {
            // optional trailing flag: the endless phase started
            if (r.b.ReadByte() == 1)
            {
                Mod.Toast("Final boss beaten! Endless goes on - it only gets harder from here", 5f);
                Session.L("Endless phase started");
            }
        }
        catch { }
    }

    public static void OnSessionEnded()
    {
        if (!Session.Active) Current = Campaign;
    }

    // local player plus every remote one in the run; bots count half
    public static float PlayersInRun()
    {
        // Starts at 1 for the local player, and only remotes with state in "MAIN SCENE" add to it:
        // two humans and one bot give 3.5.
        float n = 1f;
        foreach (RemotePlayer p in Session.Players.Values)
            if (p.hasState && p.scene == "MAIN SCENE") n += p.bot ? 0.5f : 1f;
        return n;
    }

    // as above, but bots count a quarter
    public static float PlayersForWaves()
    {
        // Uses the same filter, but bots count a quarter: two humans and one bot give 3.25.
        float n = 1f;
        foreach (RemotePlayer p in Session.Players.Values)
            if (p.hasState && p.scene == "MAIN SCENE") n += p.bot ? 0.25f : 1f;
        return n;
    }

    /// <summary>
    /// Each player beyond the first adds 30%, so n = 3 gives 1.6; any n below 1 is clamped to a
    /// multiplier of 1.
    /// </summary>
    public static float CountMult(float n) => 1f + 0.3f * UnityEngine.Mathf.Max(0f, n - 1f);

    /// <summary>
    /// Each extra player adds 6%, so n = 3 gives 1.12.
    /// </summary>
    public static float HealthMult(float n) => 1f + 0.06f * UnityEngine.Mathf.Max(0f, n - 1f);

    public static void ScaleAgent(Agent a) { }

    public static void OnSceneLoaded()
    {
        // Resets per-scene state so the next run records a fresh start time, shows the entry toast
        // again and can enter overtime once more.
        overtimeStarted = false;
        bossDownT = -1f;
        entered = false;
        RoundStartT = -1f;
        scaledTo.Clear();
    }

    static byte[] OvertimeMsg()
    {
        W w = new W(Msg.ModeSet, 0);
        w.b.Write(Current);
        w.b.Write((byte)1);
        return w.Bytes();
    }

    public static void Tick()
    {
        if (!IsEndless || Sync.Scene != "MAIN SCENE") return;
        GM gm = GM.gm;
        if (gm == null || !gm.gameplayRoundStarted) return;
        // Recorded on the first ticked frame after the round starts; -1 marks it as unset until
        // OnSceneLoaded clears it again.
        if (RoundStartT < 0f) RoundStartT = UnityEngine.Time.unscaledTime;
        // Waits while Gate.Frozen holds, then fires only once per scene.
        if (!entered && !Gate.Frozen)
        {
            entered = true;
            Session.L("Endless survival");
            Mod.Toast("ENDLESS SURVIVAL - the stage never ends. Hold out as long as you can!", 5f);
        }
        try
        {
            // the game asks whether to go into overtime after the final boss: always carry on
            UnityEngine.GameObject question = gm.mc != null ? gm.mc.overtimeQuestion : null;
            if (question != null && question.activeSelf)
            {
                question.SetActive(false);
                // A time scale below 0.05 is treated as stopped and reset to 1, so play continues
                // after the question is hidden.
                if (UnityEngine.Time.timeScale < 0.05f) UnityEngine.Time.timeScale = 1f;
                // Only the host enters overtime, at most once per scene; clients only hide the
                // question and learn of overtime through the flagged ModeSet message.
                if (Session.IsHost && !overtimeStarted)
                {
                    overtimeStarted = true;
                    Overtimes++;
                    gm.EnterOvertime();
                    Session.Broadcast(OvertimeMsg(), true, 255, false);
                }
                Session.L("Final boss beaten - Endless carries on into the endless phase");
                Mod.Toast("Final boss beaten! Endless goes on - it only gets harder from here", 5f);
            }
        }
        catch (Exception ex) { Mod.Log.Warning("endless overtime: " + ex.Message); }
    }

    public static string Report()
    {
        // A single diagnostic line that joins the mode state with the counters from the spawn
        // patches.
        return $" || mode={Name(Current)} entered={entered} overtimes={Overtimes} n={PlayersInRun()} countX={CountMult(PlayersInRun()):0.0} hpX={HealthMult(PlayersInRun()):0.00} scaled={Scaled} countCalls={Patch_SpawnCount.Calls} waves={Patch_SpawnAroundEveryone.Waves} extra={Patch_SpawnAroundEveryone.ExtraWaves} capSkip={Patch_SpawnAroundEveryone.ExtraSkippedCap}";
    }

    // endless on the host: more enemies per wave for every player in the run
    [HarmonyPatch(typeof(WaveSpawner), "CalculateSpawnCount")]
    static class Patch_SpawnCount
    {
        public static int Calls;

        /// <summary>
        /// __1 is the second argument of CalculateSpawnCount, scaled before the original runs; with
        /// three full players it grows 1.6 times. PlayersInRun is used here, so bots count half.
        /// </summary>
        static void Prefix(ref float __1)
        {
            if (!IsEndless || !Session.IsHost) return;
            __1 *= CountMult(PlayersInRun());
            Calls++;
        }
    }
}
