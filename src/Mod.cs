using System;
using MelonLoader;
using MelonLoader.Utils;

[assembly: MelonInfo(typeof(WanderNet.Mod), WanderNet.Mod.Display, WanderNet.Mod.Version, null)]
[assembly: MelonGame]

namespace WanderNet;

public class Mod : MelonMod
{
    public const string Version = "WBMP-1.0.2";
    public const string Display = "Wanderburg Multiplayer V1.0.2";
    /// <summary>
    /// Caps the number of players in one session, counting the local player.
    /// </summary>
    public const int MaxPlayers = 10;
    /// <summary>
    /// Starts out equal to Version and, being a static field rather than a const, can be changed at
    /// runtime.
    /// </summary>
    public static string NetVersion = Version;
    public static string PlayerName = "Player";

    public static MelonLogger.Instance Log;
    public static bool TestLog;

    static MelonPreferences_Category cat;
    static MelonPreferences_Entry<string> prefName, prefLastCode;
    static MelonPreferences_Entry<bool> prefLan;
    static MelonPreferences_Entry<bool> prefSteamPublic;

    public override void OnInitializeMelon()
    {
        Log = LoggerInstance;
        cat = MelonPreferences.CreateCategory("WanderNet");
        // Environment.UserName supplies the default the first time this runs; once the entry is
        // saved, the stored value is used instead.
        prefName = cat.CreateEntry("PlayerName", Environment.UserName ?? "Player", "Name other players see");
        prefLastCode = cat.CreateEntry("LastJoinCode", "", "Last join code you used");
        prefLan = cat.CreateEntry("LanOnly", false, "Use LAN/direct mode instead of internet relays");
        prefSteamPublic = cat.CreateEntry("SteamPublic", true, "Steam lobbies: public (true) or friends only (false)");
        CamSettings.Init(cat);

        PlayerName = prefName.Value;
        // The join code is cleared on every launch no matter what was saved, so the game never
        // reconnects on its own.
        UI.JoinCode = ""; // never autofill/autojoin: a fresh launch always starts on SOLO
        UI.Lan = prefLan.Value;
        UI.SteamPublic = prefSteamPublic.Value;

        // Resolves the path before loading so that a failed load can name the file it tried.
        string wb = FindWbNet();
        if (WbNet.Load(wb))
            Log.Msg($"WanderNet {Mod.Version} ready (transport v1). Press F7 for the co-op menu.");
        else
            Log.Error($"Could not load {wb}: {WbNet.LoadError}. Reinstall the mod (wbnet.dll is missing).");
        // Done last, because a failure here is swallowed silently and must not stop the loading
        // steps above.
        NoConsolePause();
    }

    // Clicking the console window starts a console "select" that blocks the log thread's writes
    // (WriteConsole), so the game freezes until the console loses focus. Disable that edit mode.
    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern IntPtr GetStdHandle(int n);
    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern bool GetConsoleMode(IntPtr h, out uint m);
    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern bool SetConsoleMode(IntPtr h, uint m);

    private static void NoConsolePause()
    {
        try
        {
            // -10 is the Win32 constant for the standard input handle; quick-edit mode is a
            // setting of the input handle.
            IntPtr h = GetStdHandle(-10); // STD_INPUT_HANDLE
            // With no console attached, the handle is null or invalid, so there is nothing to
            // change.
            if (h == IntPtr.Zero || h == new IntPtr(-1)) return;
            if (!GetConsoleMode(h, out uint m)) return;
            // Example: a mode of 0xE7 becomes (0xE7 & ~0x60) | 0x80 = 0x87. EXTENDED_FLAGS must be
            // set, or clearing QUICK_EDIT has no effect.
            uint n = (m & ~0x60u) | 0x80u; // clear QUICK_EDIT and INSERT, set EXTENDED_FLAGS
            // Skips the write, and the log line, when the mode already has these bits.
            if (n != m && SetConsoleMode(h, n))
                Log.Msg("Console text selection disabled (stops the game freezing when the console is clicked)");
        }
        catch { }
    }

    // Prefer UserData/WanderNet/wbnet.dll, else the first wbnet.dll found anywhere under UserData.
    static string FindWbNet()
    {
        var userData = MelonEnvironment.UserDataDirectory;
        string installed = System.IO.Path.Combine(System.IO.Path.Combine(userData, "WanderNet"), "wbnet.dll");
        if (System.IO.File.Exists(installed)) return installed;
        // If nothing is found, this falls back to the install path, so the load error still names
        // the expected location.
        var hits = System.IO.Directory.GetFiles(userData, "wbnet.dll", System.IO.SearchOption.AllDirectories);
        return hits.Length > 0 ? hits[0] : installed;
    }

    public static void SavePrefs()
    {
        prefName.Value = PlayerName;
        // Cleared again here so that a code set during this run is never written to disk.
        prefLastCode.Value = ""; // never remember the code - every launch starts on SOLO
        prefLan.Value = UI.Lan;
        prefSteamPublic.Value = UI.SteamPublic;
        // Writes the whole category, including the camera entries that CamSettings registered.
        cat.SaveToFile(false);
    }

    // Set once the Start Menu scene has loaded.
    public static bool ReachedMenu;

    // Walking INTO a run loads "MAIN SCENE" on top of the still-loaded Overworld (names are fixed by
    // the assets, not a hub concept) - Sync resets on that load and Enemies recaptures the area. But
    // leaving + re-entering via the Flower path reloads "Overworld" too and needs a reset so Enemies
    // doesn't keep the old area's enemies (the captured ones are Destroyed on exit, leaving a dead list).
    // So: a scene that isn't a known bootstrap and is stacked on a run/overworld => walk-in run load ->
    // stay against Overworld; otherwise => a fresh reload/exit: let Sync reset and recapture by zone.
    public override void OnSceneWasLoaded(int buildIndex, string sceneName)
    {
        // Once set, this is never reset, so a later return to the menu counts as already reached.
        if (sceneName == "Start Menu") ReachedMenu = true;
        string prevScene = "";
        // GetActiveScene still gives the scene that was active before this load finished. On
        // failure the empty name takes the reset path.
        try { prevScene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name; } catch { }
        bool boot = sceneName == "Start Menu" || sceneName == "Overworld" || sceneName == "MAIN SCENE"
                    || sceneName == "Preload" || sceneName == "SplashScreens";
        // A non-bootstrap scene stacked on a different active scene is treated as an additive
        // load. It returns early so Sync and MainMenu keep their current state.
        if (!boot && prevScene.Length > 0 && sceneName != prevScene)
        {
            Log.Msg($"(scene '{sceneName}' loaded on top of '{prevScene}')");
            return;
        }
        Sync.OnSceneLoaded(sceneName);
        MainMenu.OnSceneLoaded(sceneName);
    }

    // The game pauses itself when the window loses focus (Application.runInBackground
    // defaults off in builds) - it freezes all movement AND our networking. For as long
    // as a session is live, or until the main menu has been reached, keep running
    // regardless of focus; restore the original setting once neither holds.
    static bool? origRunInBg;
    private static void KeepRunning()
    {
        if (Session.Active || !ReachedMenu)
        {
            // The ??= records only the value that was in force before the first override, so
            // restoring it later undoes this override exactly.
            origRunInBg ??= UnityEngine.Application.runInBackground;
            if (!UnityEngine.Application.runInBackground)
                UnityEngine.Application.runInBackground = true;
        }
        else if (origRunInBg.HasValue)
        {
            UnityEngine.Application.runInBackground = origRunInBg.Value;
            // Cleared so that the next session records a fresh original value.
            origRunInBg = null;
        }
    }

    public override void OnUpdate()
    {
        try
        {
            UI.HandleKeys();
            KeepRunning();
            // The focus hooks are installed lazily, only once a session has started.
            if (Session.Active && !FocusHooks.Installed) FocusHooks.Install();
            // Also called in OnLateUpdate, so the world is kept running both before and after the
            // game's own updates for this frame.
            Sync.KeepWorldRunning();
            MainMenu.Tick();
            SteamJoin.Tick();
            Perf.Begin(WanderNet.Perf.S.Ui);   // F9 breakdown: Ui/Hud/Cam split
            UI.Tick();
            Perf.End(WanderNet.Perf.S.Ui);
            Perf.Begin(WanderNet.Perf.S.Hud);
            Hud.Tick();
            Perf.End(WanderNet.Perf.S.Hud);
            Perf.Begin(WanderNet.Perf.S.Cam);
            // Each subsystem gets its own try, so one failing does not skip the ones after it or
            // Sync.Tick.
            try { Cam.Tick(); }
            catch (Exception ce) { Log.Warning("cam: " + ce.Message); }
            try { MapCam.Tick(); }
            catch (Exception mce) { Log.Warning("map cam: " + mce.Message); }
            try { ArcadeAchievements.Tick(); Creative.Tick(); }
            catch (Exception cre) { Log.Warning("creative: " + cre.Message); }
            try { CamSettings.Tick(); }
            catch (Exception fe) { Log.Warning("fov slider: " + fe.Message); }
            try { BugReport.Tick(); }
            catch (Exception be) { Log.Warning("bug report: " + be.Message); }
            try { ProUI.Tick(); }
            catch (Exception pe) { Log.Warning("pro: " + pe.Message); }
            try { Help.Tick(); }
            catch (Exception he) { Log.Warning("help: " + he.Message); }
            Perf.End(WanderNet.Perf.S.Cam);
            // Uses unscaled time so that networking keeps ticking while the game has paused or
            // slowed timeScale.
            Sync.Tick(UnityEngine.Time.unscaledDeltaTime);
            Perf.Tick();
        }
        catch (Exception e) { Log.Error("update: " + e); }
    }

    public override void OnLateUpdate()
    {
        try
        {
            Sync.KeepWorldRunning();
            Gate.LateTick();
        }
        catch { }
    }

    public override void OnGUI() { }

    public override void OnApplicationQuit()
    {
        try { Arcade.OnQuit(); } catch { }
        // Arcade.OnQuit runs first and is guarded separately, so the session is left even if it
        // throws.
        try { Session.Leave(); } catch { }
    }

    // transient message shown by the UI for a few seconds
    static string toast;
    static float toastUntil;
    public static void Toast(string s, float secs = 4f)
    {
        toast = s; toastUntil = UnityEngine.Time.unscaledTime + secs;
    }
    /// <summary>
    /// Returns null once the toast has expired. Unscaled time keeps toasts timing out while the
    /// game is paused.
    /// </summary>
    public static string CurrentToast => UnityEngine.Time.unscaledTime < toastUntil ? toast : null;
}
