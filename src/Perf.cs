/*
 * Times named sections of the mod's per-frame work and turns them, every two seconds, into a log
 * line and an F10 on-screen panel. Callers bracket a section with Begin and End, or take Now and
 * later pass it to Add; both add Stopwatch ticks and a call count into arrays indexed by S. Tick
 * runs once per frame: it sums frame times, and when the two-second window closes it averages each
 * section per frame, builds the line and panel strings, and zeroes the counters. During a round
 * the latest line is logged every ten seconds, and Draw shows the panel.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Il2Cpp;
namespace WanderNet;
public static class Perf
{
    public enum S
    {
        Session,
        Looks,
        Ghosts,
        Enemies,
        Bots,
        Difficulty,
        World,
        Gate,
        Hud,
        Cam,
        Ui,
        Rest,
        HudScan,
        HudMap,
        HudPtr,
        BotThink,
        BotRefresh,
        BotStep,
        AgentAI,
        Contact,
        Shots,
        /// <summary>
        /// Count only sizes the arrays, so new sections go before it; the sub-timing range HudScan
        /// to BotStep and the calls-per-frame column from AgentAI on both rest on this order.
        /// </summary>
        Count
    }

    /// <summary>
    /// Ticks summed per section over the current window; zeroed when the window closes.
    /// </summary>
    private static readonly long[] ticks;
    private static readonly int[] calls;
    /// <summary>
    /// One stopwatch per section: a second Begin before End restarts it and drops the earlier
    /// start.
    /// </summary>
    private static readonly Stopwatch[] sw;
    private static int frames;
    private static float frameTime;
    private static float worst;
    /// <summary>
    /// Start of the current two-second window, in unscaled seconds.
    /// </summary>
    private static float windowT;
    /// <summary>
    /// Earliest unscaled time for the next PERF log line.
    /// </summary>
    private static float logT;
    private static string lastLine;
    public static bool Show;
    private static GameObject canvas;
    private static TextMeshProUGUI text;
    private static Image bg;
    static Perf()
    {
        // Each enum value indexes all three arrays.
        ticks = new long[(int)S.Count];
        calls = new int[(int)S.Count];
        sw = new Stopwatch[(int)S.Count];
        lastLine = "";
        fpsLine = "";
        partsLine = "";
        countLine = "";
        for (int i = 0; i < sw.Length; i++)
        {
            sw[i] = new Stopwatch();
        }
    }

    public static void Begin(S s)
    {
        sw[(int)s].Restart();
    }

    public static void End(S s)
    {
        Stopwatch stopwatch = sw[(int)s];
        stopwatch.Stop();
        ticks[(int)s] += stopwatch.ElapsedTicks;
        calls[(int)s]++;
    }

    public static long Now => Stopwatch.GetTimestamp();

    /// <summary>
    /// For spans that start from Now; GetTimestamp uses the same tick units as ElapsedTicks, so
    /// both forms add up in one array.
    /// </summary>
    public static void Add(S s, long since)
    {
        ticks[(int)s] += Stopwatch.GetTimestamp() - since;
        calls[(int)s]++;
    }

    private static double Ms(long t)
    {
        // Ticks to milliseconds, e.g. 25,000 ticks at a 10 MHz Frequency is 2.5 ms.
        return t * 1000.0 / Stopwatch.Frequency;
    }

    public static int AgentCount;

    public static void Tick()
    {
        float unscaledDeltaTime = Time.unscaledDeltaTime;
        frames++;
        frameTime += unscaledDeltaTime;
        worst = Mathf.Max(worst, unscaledDeltaTime);
        // F10 is only read while the game window has focus.
        Keyboard keyboard = (Application.isFocused ? Keyboard.current : null);
        if (keyboard != null && keyboard.f10Key.wasPressedThisFrame)
        {
            Show = !Show;
        }
        float now = Time.unscaledTime;
        // frames > 0 keeps the averages below from dividing by zero.
        if (now - windowT >= 2f && frames > 0)
        {
            StringBuilder stringBuilder = new StringBuilder();
            float avgFrame = frameTime / frames;
            // e.g. 120 frames over 2.0 s gives fps 60 and frame 16.7 ms.
            stringBuilder.Append($"fps {frames / frameTime:0} (frame {avgFrame * 1000f:0.0} ms, worst {worst * 1000f:0} ms)  mod per frame:");
            double modSum = 0.0;
            for (int i = 0; i < (int)S.Count; i++)
            {
                if (calls[i] != 0)
                {
                    // Per-frame average over the window, e.g. 30 ms across 120 frames shows as
                    // 0.3.
                    double ms = Ms(ticks[i]) / frames;
                    // HudScan through BotStep are sub-timings measured inside
                    // larger sections. Leaving them out of the total avoids counting the same time
                    // twice.
                    if (i < (int)S.HudScan || i > (int)S.BotStep)
                    {
                        modSum += ms;
                    }
                    // Sections under 0.05 ms per frame are left off the line but still count in
                    // the total; calls per frame use integer division, so 250 calls over 120
                    // frames shows 2x.
                    if (ms >= 0.05)
                    {
                        // From AgentAI onward the line also shows calls per frame.
                        stringBuilder.Append($" {(S)i} {ms:0.0}" + ((i >= (int)S.AgentAI) ? $"/{calls[i] / frames}x" : ""));
                    }
                }
            }
            // The total is only known after the loop, so it is put at the front afterwards.
            stringBuilder.Insert(0, $"[mod {modSum:0.0} ms] ");
            int enemies = 0;
            int units = 0;
            try
            {
                // Any exception while reading the enemy list leaves the count at 0.
                AM am = (GM.gm != null) ? GM.gm.am : null;
                if (am != null)
                {
                    enemies = ((am.allEnemiesInGame != null) ? am.allEnemiesInGame.Count : 0);
                }
            }
            catch
            {
            }
            // AgentCount is summed over the window; the log line divides it by frames to give
            // units per frame.
            units = AgentCount;
            // Parts reads the same ticks and calls, so it has to run before they are zeroed below.
            partsLine = Parts(frames);
            fpsLine = $"FPS {frames / frameTime:0}   frame {avgFrame * 1000f:0.0} ms   worst {worst * 1000f:0} ms";
            countLine = $"Enemies {enemies}   Castles {Session.Players.Count + 1}   Bots {Bots.Count}   Loot {Cleanup.LootOnGround}";
            modMs = modSum;
            // The pc block is added only when SysInfo has a game CPU reading; Draw shows a
            // negative one as n/a.
            if (SysInfo.GameCpu >= 0f)
            {
                stringBuilder.Append($"  | pc: cpu clock {SysInfo.CpuClock} game cpu {SysInfo.GameCpu:0}% ({SysInfo.GameCpu * SysInfo.Threads / 100f:0.0} threads) gpu {SysInfo.GpuUse} vram {SysInfo.VramUse} ram {SysInfo.GameRamGb:0.0} GB");
            }
            stringBuilder.Append($"  | enemies {enemies} units/frame {units / Mathf.Max(1, frames)} castles {Session.Players.Count + 1} bots {Bots.Count} ghostParts {GhostParts()} loot {Cleanup.LootOnGround} farGone {Cleanup.FarRemoved} lootGone {Cleanup.LootRemoved} rebuilds {Looks.Rebuilds}/{Looks.RebuildsSkipped}skip farPuppets {Enemies.FarPuppets} netBudgetBreaks {Session.BudgetBreaks} extraWaves {Patch_SpawnAroundEveryone.ExtraWaves}/{Patch_SpawnAroundEveryone.ExtraSkippedCap}cap");
            lastLine = stringBuilder.ToString();
            for (int j = 0; j < ticks.Length; j++)
            {
                ticks[j] = 0L;
                calls[j] = 0;
            }
            frames = 0;
            frameTime = 0f;
            worst = 0f;
            AgentCount = 0;
            windowT = now;
        }
        bool inRound = Sync.Scene == "MAIN SCENE" && GM.gm != null && GM.gm.gameplayRoundStarted;
        SysInfo.Start();
        SysInfo.Live(inRound || Show);
        // Logging waits for a round and a finished window, then repeats at most every ten seconds.
        if (inRound && now >= logT && lastLine.Length > 0)
        {
            logT = now + 10f;
            Mod.Log.Msg("PERF " + lastLine);
        }
        Draw();
    }

    private static int partsCached;
    private static float partsT;

    /// <summary>
    /// Walking every ghost's hierarchy is cached for five seconds; an exception keeps the count
    /// gathered so far.
    /// </summary>
    private static int GhostParts()
    {
        if (Time.unscaledTime < partsT)
        {
            return partsCached;
        }
        partsT = Time.unscaledTime + 5f;
        int count = 0;
        try
        {
            foreach (RemotePlayer rp in Session.Players.Values)
            {
                if (rp.ghost != null)
                {
                    // false leaves out inactive children, so only active parts are counted.
                    count += rp.ghost.GetComponentsInChildren<Renderer>(false).Length;
                }
            }
        }
        catch
        {
        }
        return partsCached = count;
    }

    private static string fpsLine;
    private static string partsLine;
    private static string countLine;
    private static double modMs;

    /// <summary>
    /// Lists up to four top-level sections, largest first, stopping at the first under 0.05 ms per
    /// frame, or "-" when none qualify; e.g. Enemies 1.2, Hud 0.4, Bots 0.03 gives "Enemies 1.2,
    /// Hud 0.4".
    /// </summary>
    private static string Parts(int fr)
    {
        List<(double, string)> list = new List<(double, string)>();
        for (int i = 0; i < (int)S.Count; i++)
        {
            if (calls[i] != 0 && (i < (int)S.HudScan || i > (int)S.BotStep))
            {
                list.Add((Ms(ticks[i]) / fr, ((S)i).ToString()));
            }
        }
        // Sorts by time per frame, largest first.
        list.Sort(((double, string) x, (double, string) y) => y.Item1.CompareTo(x.Item1));
        StringBuilder stringBuilder = new StringBuilder();
        for (int j = 0; j < list.Count && j < 4; j++)
        {
            if (!(list[j].Item1 < 0.05))
            {
                stringBuilder.Append((j == 0) ? "" : ", ").Append($"{list[j].Item2} {list[j].Item1:0.0}");
                continue;
            }
            break;
        }
        if (stringBuilder.Length <= 0)
        {
            return "-";
        }
        return stringBuilder.ToString();
    }

    private static float drawT;

    private static void Draw()
    {
        // The panel is hidden while Show is off or the score screen is up, and built lazily once a
        // font exists.
        if (!Show || Score.Visible)
        {
            if (canvas != null && canvas.activeSelf)
            {
                canvas.SetActive(false);
            }
            return;
        }
        if (canvas == null)
        {
            if (G.Font == null)
            {
                return;
            }
            canvas = G.Canvas("WanderNet Perf", 990, true);
            bg = G.Box(canvas, 1288f, 290f, 620f, 280f, new Color(0f, 0f, 0f, 0.72f));
            // With raycasts off the backdrop does not catch clicks.
            bg.raycastTarget = false;
            text = G.Text(canvas, 1300f, 298f, 600f, 420f, "", 18f, Color.white, TextAlignmentOptions.TopLeft);
        }
        if (!canvas.activeSelf)
        {
            canvas.SetActive(true);
        }
        G.FitAspect(canvas);
        // The text is rebuilt at most twice a second; the lines it shows change only when a
        // two-second window closes.
        if (!(Time.unscaledTime < drawT))
        {
            drawT = Time.unscaledTime + 0.5f;
            string cpuText = ((SysInfo.GameCpu >= 0f) ? $"game {SysInfo.GameCpu:0}% ({SysInfo.GameCpu * SysInfo.Threads / 100f:0.0} threads)" : "game n/a");
            string ramText = ((SysInfo.GameRamGb >= 0f) ? $"game {SysInfo.GameRamGb:0.0} GB" : "game n/a");
            text.text = "<b>" + Mod.Display + "</b>   <color=#aaaaaa>F10 closes</color>\n" + fpsLine + "\n" + $"Mod {modMs:0.0} ms/frame: {partsLine}\n" + countLine + "\n" + $"<b>CPU</b>  {SysInfo.Cpu}, {SysInfo.Threads} threads\n" + $"       clock {SysInfo.CpuClock}   {cpuText}\n" + "<b>GPU</b>  " + SysInfo.Gpu + "\n" + $"       use {SysInfo.GpuUse}   VRAM in use {SysInfo.VramUse}\n" + $"<b>RAM</b>  {SysInfo.RamTotal}, {SysInfo.RamSticks}   {ramText}\n" + $"<b>Drive</b>  {SysInfo.Drive}   <b>Display</b>  {SysInfo.Display()}\n" + SysInfo.Os;
            try
            {
                RectTransform rectTransform = bg.rectTransform;
                // The backdrop follows the text height plus 18: 8 above, as it starts at 290
                // against the text's 298, and 10 below. An exception leaves the old size.
                rectTransform.sizeDelta = new Vector2(rectTransform.sizeDelta.x, text.preferredHeight + 18f);
            }
            catch
            {
            }
        }
    }
}
