/*
 * Bug reports are triggered by F8 or TestPress: Start logs a numbered mark with the timestamp, run
 * time, scene and position, and clients also send it to the host. It then picks the Desktop (or a
 * fallback folder), asks Unity for a screenshot in the temp folder and schedules the zip 1.5 s
 * later. Each Tick checks that deadline and calls MakeZip, which packs the MelonLoader log, the
 * Unity log and the screenshot, then deletes the temporary image. Handle logs marks that arrive
 * from other players. zipAt is the shared state: a negative value means nothing is pending.
 */
using System;
using System.IO;
using System.IO.Compression;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Il2CppTMPro;

namespace WanderNet
{
    /// <summary>F8 marks a moment and makes a zip with everything a bug report needs -
    /// the MelonLoader log, Unity's log, and a screenshot - on your Desktop. Those are
    /// the files that are always asked for and never kept anywhere tidy. The actual
    /// saving happens a beat later, outside the key press that asked for it.</summary>
    public static class BugReport
    {
        private static GameObject canvas;
        private static TextMeshProUGUI hint;
        private static int marks = 0;
        /// <summary>
        /// Negative means idle; otherwise this is the unscaled time the zip is due. Start only runs
        /// while it is negative, so presses during the wait are ignored.
        /// </summary>
        private static float zipAt = -1f;
        private static string zipPath, shotPath;
        public static int Saved = 0;

        public static void Tick()
        {
            ShowHint();

            // Keys are ignored while the window is unfocused.
            var kb = Application.isFocused ? Keyboard.current : null;
            if (kb != null && kb.f8Key.wasPressedThisFrame && zipAt < 0f) Start();

            if (zipAt >= 0f && Time.unscaledTime >= zipAt)
            {
                // Cleared before MakeZip, so a zip that throws is reported once and not retried
                // every frame.
                zipAt = -1f;
                try { MakeZip(); }
                catch (Exception e) { Mod.Log.Warning("bug report: " + e.Message); Mod.Toast("Couldn't save the bug report: " + e.Message, 6f); }
            }
        }

        private static void ShowHint()
        {
            string sc = Sync.Scene;
            // The hint only shows in these two scenes; elsewhere the canvas is hidden, not
            // destroyed.
            if (sc != "MAIN SCENE" && sc != "Overworld")
            {
                if (canvas != null && canvas.activeSelf) canvas.SetActive(false);
                return;
            }
            if (canvas == null)
            {
                // Without a font yet, canvas stays null and the build is retried next frame.
                if (G.Font == null) return;
                canvas = G.Canvas("WanderNet BugHint", 960, true);
                hint = G.Text(canvas, 0f, 4f, 1920f, 30f,
                    "F8 TO CREATE BUG REPORT ON DESKTOP WITH TIMESTAMP", 18f,
                    new Color(1, 1, 1, 0.55f), TextAlignmentOptions.Center, false);
                try { hint.raycastTarget = false; } catch { }
            }
            if (!canvas.activeSelf) canvas.SetActive(true);
        }

        public static void TestPress() { if (zipAt < 0f) Start(); }

        private static void Start()
        {
            marks++;
            string stamp = DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss");
            string where = "-";
            try
            {
                if (Il2Cpp.GM.gm != null && Il2Cpp.GM.gm.vm != null)
                {
                    Vector3 p = Il2Cpp.GM.gm.vm.transform.position;
                    where = "(" + p.x.ToString("0") + ", " + p.z.ToString("0") + ")";
                }
            }
            catch { }

            float rt = Score.RoundSeconds;
            // For example, rt = 125.7 gives 125 / 60 = 2 and 125 % 60 = 5, so "2:05". A run time
            // of zero or less shows "-".
            string time = rt > 0f ? ((int)rt / 60) + ":" + ((int)rt % 60).ToString("00") : "-";
            Session.L("BUG MARK #" + marks + " by " + Mod.PlayerName + " - " + stamp + ", run time " + time +
                      ", scene " + Sync.Scene + ", position " + where + ", version " + Mod.Version);
            if (Session.IsClient)
            {
                try { var w = new W(Msg.BugMark, Session.MyId); w.S("#" + marks + ", run time " + time + ", position " + where);
                    Session.ToHost(w.Bytes(), true); } catch { }
            }

            string dir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                dir = Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, "WanderNet");
            zipPath = Path.Combine(dir, "Wanderburg Bug Report " + stamp + ".zip");

            shotPath = Path.Combine(Path.GetTempPath(), "wanderburg_bug_" + stamp + ".png");
            // Unity writes the screenshot later, not during this call, so the 1.5 s delay gives
            // the file time to appear before it is zipped.
            try { ScreenCapture.CaptureScreenshot(shotPath); }
            catch { shotPath = null; }

            zipAt = Time.unscaledTime + 1.5f;
            Mod.Toast("Bug marked - saving the report to your desktop...", 2f);
        }

        private static void AddFile(ZipArchive z, string path, string name)
        {
            // Missing files are skipped, so the zip may hold fewer than three entries.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
            var entry = z.CreateEntry(name, System.IO.Compression.CompressionLevel.Optimal);
            // The share flags let the logs be read while the game and loader still hold them open
            // for writing.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var os = entry.Open()) fs.CopyTo(os);
        }

        private static void MakeZip()
        {
            // The MelonLoader log is the one that names every mod and what it patched;
            // Unity's Player.log is where the Il2Cpp errors live. Both, every time.
            string melonLog = Path.Combine(MelonLoader.Utils.MelonEnvironment.MelonLoaderDirectory, "Latest.log");
            string unityLog = null;
            try { unityLog = Application.consoleLogPath; } catch { }

            // FileMode.Create replaces any zip with the same second-resolution stamp.
            using (var fs = new FileStream(zipPath, FileMode.Create, FileAccess.Write))
            using (var z = new ZipArchive(fs, ZipArchiveMode.Create))
            {
                AddFile(z, melonLog, "Latest.log");
                AddFile(z, unityLog, "Player.log");
                AddFile(z, shotPath, "screenshot.png");
            }
            // The temp image is deleted only after the archive is disposed and fully written.
            try { if (shotPath != null && File.Exists(shotPath)) File.Delete(shotPath); } catch { }

            Saved++;
            Session.L("Bug report saved: " + zipPath);
            Mod.Toast("Bug report saved to your desktop: " + Path.GetFileName(zipPath), 5f);
        }

        public static void Handle(byte from, R r)
        {
            string detail = "";
            // If the payload can't be read, detail stays empty and the mark is still logged.
            try { detail = r.b.ReadString(); } catch { }
            Session.L("BUG MARK from " + Session.NameOf(from) + " " + detail);
        }
    }
}
