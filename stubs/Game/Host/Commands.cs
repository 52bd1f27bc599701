// Stand-in for the player at the keyboard: typed commands, one a line, from a script file and/or stdin, run between frames.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;

namespace Host
{
    public class Commands
    {
        readonly BlockingCollection<string> queue = new BlockingCollection<string>();
        public readonly Dictionary<string, Action<string>> Table;
        double waitUntil, now;
        bool quit;

        public Commands(Options opt)
        {
            Table = new Dictionary<string, Action<string>>(StringComparer.OrdinalIgnoreCase)
            {
                ["press"] = a => Key(a, InputFeed.Tap),
                ["hold"] = a => Key(a, InputFeed.Press),
                ["release"] = a => Key(a, InputFeed.Release),
                ["type"] = a => InputFeed.Type(a),
                ["paste"] = a => GUIUtility.systemCopyBuffer = a,
                ["mouse"] = a =>
                {
                    var w = a.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (w.Length == 2 && float.TryParse(w[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) && float.TryParse(w[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
                    { InputFeed.MoveMouse(new Vector2(x, y)); InputFeed.MouseClick(); }
                    else Console.WriteLine("mouse: give screen pixels X Y (from the bottom left), e.g. mouse 300 736");
                },
                ["click"] = a => { if (!ScreenText.Click(a)) Console.WriteLine($"no button '{a}' on screen"); },
                ["wait"] = a =>
                {
                    if (double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out var s)) waitUntil = now + s;
                    else Console.WriteLine("wait: give seconds, e.g. wait 1.5");
                },
                ["focus"] = a => Frame.Focused = !a.Trim().Equals("off", StringComparison.OrdinalIgnoreCase),
                ["screen"] = a => Screen(),
                ["accept"] = a => { if (Il2CppHeathen.Steamworks.SteamStandIn.AcceptInvite() == 0) Console.WriteLine("no Steam invite to accept"); },
                ["quit"] = a => quit = true,
            };
            GameEvents.Register(Table);
            var t = new Thread(() =>
            {
                if (opt.Script != null) foreach (var l in File.ReadLines(opt.Script)) queue.Add(l);
                if (opt.Stdin) { string l; while ((l = Console.In.ReadLine()) != null) queue.Add(l); }
                queue.CompleteAdding();
            }) { IsBackground = true, Name = "commands" };
            t.Start();
        }

        public void Enqueue(string line) { try { queue.Add(line); } catch (InvalidOperationException) { quit = true; } }

        // Runs at most one command per frame (so each sees the frame after the one before); false once the game should end.
        public bool RunNext(double time)
        {
            now = time;
            if (quit) return false;
            if (now < waitUntil) return true;
            // While the reader thread may still add lines, an empty queue only skips this frame;
            // once it has completed adding and every line is taken, false ends the game.
            if (!queue.TryTake(out var line)) return !queue.IsCompleted;
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) return true;
            Console.WriteLine("> " + line);
            int sp = line.IndexOf(' ');
            string name = sp < 0 ? line : line.Substring(0, sp), arg = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            if (Table.TryGetValue(name, out var run))
                try { run(arg); } catch (Exception e) { Console.WriteLine($"{name}: {e.Message}"); }
            else Console.WriteLine($"unknown command '{name}' (commands: {string.Join(", ", Table.Keys)})");
            return !quit;
        }

        static void Key(string name, Action<Key> act)
        {
            if (TryKey(name.Trim(), out var k)) act(k);
            else Console.WriteLine($"unknown key '{name}'");
        }

        static readonly Dictionary<string, Key> aliases = new Dictionary<string, Key>(StringComparer.OrdinalIgnoreCase)
        {
            ["esc"] = UnityEngine.InputSystem.Key.Escape, ["return"] = UnityEngine.InputSystem.Key.Enter,
            ["shift"] = UnityEngine.InputSystem.Key.LeftShift, ["ctrl"] = UnityEngine.InputSystem.Key.LeftCtrl,
            ["alt"] = UnityEngine.InputSystem.Key.LeftAlt, ["up"] = UnityEngine.InputSystem.Key.UpArrow,
            ["down"] = UnityEngine.InputSystem.Key.DownArrow, ["left"] = UnityEngine.InputSystem.Key.LeftArrow,
            ["right"] = UnityEngine.InputSystem.Key.RightArrow, ["`"] = UnityEngine.InputSystem.Key.Backquote,
        };

        static bool TryKey(string s, out Key k)
        {
            if (s.Length == 1 && char.IsDigit(s[0])) s = "Digit" + s;
            // A single digit such as 5 becomes Digit5; a bare number such as 12 is refused, since
            // Enum.TryParse would otherwise accept it as a raw key value.
            return aliases.TryGetValue(s, out k) || (Enum.TryParse(s, true, out k) && !int.TryParse(s, out _));
        }

        static void Screen()
        {
            var sb = new StringBuilder("----- screen -----\n");
            foreach (var l in ScreenText.Lines()) sb.Append(l).Append('\n');
            sb.Append("----- end of screen -----");
            Console.WriteLine(sb.ToString());
        }
    }
}
