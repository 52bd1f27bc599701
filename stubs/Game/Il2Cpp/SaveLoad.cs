// Stand-in for the game's SaveLoad: holds the loaded save; loading reads <game>/save.txt, the save-writing entry points write it.
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.StandIn;

namespace Il2Cpp
{
    public class SaveLoad : MonoBehaviour
    {
        public static SaveLoad saveLoad;
        public SaveGame saveGame;
        public int writes;

        static string FilePath => Path.Combine(Frame.GameFolder, "save.txt");

        void Awake() { saveLoad = this; Load(); }

        // Lines "items: 1,2" and "zones: a,b"; no file is a fresh save.
        [MethodImpl(MethodImplOptions.NoInlining)] public void Load()
        {
            saveGame = new SaveGame();
            if (!File.Exists(FilePath)) return;
            foreach (var line in File.ReadAllLines(FilePath))
            {
                var p = line.Split(':', 2);
                if (p.Length < 2) continue;
                foreach (var v in p[1].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    if (p[0] == "items") saveGame.unlockedIDs.Add(int.Parse(v)); else if (p[0] == "zones") saveGame.unlockedBiomeIDs.Add(v);
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public bool TryWriteSave()
        {
            writes++;
            File.WriteAllLines(FilePath, new[] { "items: " + string.Join(",", saveGame.unlockedIDs.ToArray()), "zones: " + string.Join(",", saveGame.unlockedBiomeIDs.ToArray()) });
            return true;
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public void Save() { TryWriteSave(); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void RequestSave() { Save(); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void SaveRunCheckpoint() { Save(); }
    }
}
