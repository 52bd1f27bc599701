// Stand-in for the game's executable: lays out the game folder, starts the loader, runs frames and the typed commands.
using System;
using System.Diagnostics;
using System.Threading;
using Host;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;

static class Program
{
    static int Main(string[] args)
    {
        var opt = Options.Parse(args);
        if (opt == null) return 2;
        if (!GameFolder.Lay(opt)) return 1;
        Frame.GameFolder = opt.Dir;
        UnityEngine.Debug.Log("Player log: " + UnityEngine.Application.consoleLogPath);
        GameScenes.Install();
        SceneManager.sceneLoaded += (scene, mode) => Console.WriteLine($"[scene] {scene.name}");
        MelonLoader.Loader.Start(opt.Dir);
        var cmds = new Commands(opt);
        Console.CancelKeyPress += (s, e) => { e.Cancel = true; cmds.Enqueue("quit"); };
        SceneManager.LoadScene("Preload");
        Il2CppHeathen.Steamworks.SteamStandIn.Init();
        var clock = Stopwatch.StartNew();
        double last = 0, step = 1.0 / 60.0;
        for (int frame = 0; ; frame++)
        {
            if (frame == 1) SceneManager.LoadScene("Start Menu");
            double now = clock.Elapsed.TotalSeconds;
            float dt = (float)Math.Min(now - last, 0.1);
            last = now;
            try
            {
                Frame.Begin(dt);
                Frame.Update();
                MelonLoader.Loader.Update();
                Frame.LateUpdate();
                MelonLoader.Loader.LateUpdate();
                MelonLoader.Loader.GUI();
                Il2CppHeathen.Steamworks.SteamStandIn.Pump();
            }
            catch (Exception e) { Console.Error.WriteLine("frame: " + e); }
            // Commands start once the Start Menu is up (loaded in frame 1).
            if (frame >= 1 && !cmds.RunNext(now) || Frame.QuitRequested) break;
            double sleep = last + step - clock.Elapsed.TotalSeconds;
            if (sleep > 0) Thread.Sleep(TimeSpan.FromSeconds(sleep));
        }
        MelonLoader.Loader.Quit();
        Il2CppHeathen.Steamworks.SteamStandIn.Shutdown();
        return 0;
    }
}
