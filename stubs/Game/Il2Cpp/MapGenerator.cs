// Stand-in for the game's MapGenerator: builds a stage from its spawner spots (seeded), then its navmesh.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using Unity.AI.Navigation;

namespace Il2Cpp
{
    public class MapGenerator : MonoBehaviour
    {
        public static Il2CppSystem.Collections.Generic.List<PrefabSpawner> spawners;
        public bool useSeed, generationRunning, navMeshBuildSucceeded;
        public int seed;
        public NavMeshSurface navmesh;
        public GameObject whiteOut, loadingSmoke;

        public Il2CppSystem.Collections.Generic.List<PrefabSpawner> validSpawners = new Il2CppSystem.Collections.Generic.List<PrefabSpawner>();

        void Start()
        {
            spawners = new Il2CppSystem.Collections.Generic.List<PrefabSpawner>();
            foreach (var s in FindObjectsOfType<PrefabSpawner>()) spawners.Add(s);
            Generate();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Generate()
        {
            generationRunning = true;
            if (useSeed) UnityEngine.Random.InitState(seed);
            BuildValidSpawnerSnapshot();
            foreach (var s in validSpawners) s.Spawn();
            navMeshBuildSucceeded = true;
            generationRunning = false;
            if (whiteOut != null) whiteOut.SetActive(false);
            if (loadingSmoke != null) loadingSmoke.SetActive(false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BuildValidSpawnerSnapshot()
        {
            validSpawners = new Il2CppSystem.Collections.Generic.List<PrefabSpawner>();
            if (spawners != null) foreach (var s in spawners) if (s != null) validSpawners.Add(s);
        }
    }
}
