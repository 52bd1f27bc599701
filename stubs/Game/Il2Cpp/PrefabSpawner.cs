// Stand-in for the game's PrefabSpawner: a spot on the stage where the map generator places a chunk prefab.
using System;
using UnityEngine;

namespace Il2Cpp
{
    public class PrefabSpawner : MonoBehaviour
    {
        public GameObject prefab;
        public GameObject spawned;

        public void Spawn()
        {
            if (prefab == null || spawned != null) return;
            spawned = Instantiate(prefab, transform.position, transform.rotation);
        }
    }
}
