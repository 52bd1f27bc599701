// Stand-in for the game's InfoBoxManager (tutorial pop-ups): whether tutorials may show.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2Cpp
{
    public class InfoBoxManager : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public bool CanShowTutorials() { return true; }
    }
}
