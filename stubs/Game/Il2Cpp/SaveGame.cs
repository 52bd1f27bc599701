// Stand-in for the game's SaveGame: the player's save data (unlocked item and zone ids).
using System;
using Il2CppSystem.Collections.Generic;

namespace Il2Cpp
{
    public class SaveGame
    {
        public List<int> unlockedIDs = new List<int>();
        public List<string> unlockedBiomeIDs = new List<string>();
    }
}
