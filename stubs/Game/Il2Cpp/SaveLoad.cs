// Stand-in for the game's SaveLoad: holds the loaded save; loading and the save-writing entry points (kept in memory).
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2Cpp
{
    public class SaveLoad : MonoBehaviour
    {
        public static SaveLoad saveLoad;
        public SaveGame saveGame;
        public int writes;

        void Awake() { saveLoad = this; Load(); }

        [MethodImpl(MethodImplOptions.NoInlining)] public void Load() { if (saveGame == null) saveGame = new SaveGame(); }
        [MethodImpl(MethodImplOptions.NoInlining)] public bool TryWriteSave() { writes++; return true; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void Save() { TryWriteSave(); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void RequestSave() { Save(); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void SaveRunCheckpoint() { Save(); }
    }
}
