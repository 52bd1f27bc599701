// Stand-in for the game's ArtifactChest (relic chest): opened by being absorbed, which grants a relic pick.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2Cpp
{
    public class ArtifactChest : MonoBehaviour
    {
        public bool absorbed, rare;

        [MethodImpl(MethodImplOptions.NoInlining)] void Awake() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void Absorb()
        {
            if (absorbed) return;
            absorbed = true;
            if (GM.gm != null) GM.gm.AddNewArtifact(false);
            Destroy(gameObject);
        }
    }
}
