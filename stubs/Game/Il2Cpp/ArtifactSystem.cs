// Stand-in for the game's ArtifactSystem (relic picks): the instance, granting a relic, and the reroll budget.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using Il2CppRNGNeeds;

namespace Il2Cpp
{
    public class ArtifactSystem : MonoBehaviour
    {
        public static ArtifactSystem instance;
        public int rerolls = 1;
        public ProbabilityList<GameObject> artifacts = new ProbabilityList<GameObject>(), rareArtifacts = new ProbabilityList<GameObject>();
        public GameObject[] repeatableFallbacks = new GameObject[0];

        void Awake() { instance = this; }

        // Owning a relic means having a live copy of its prefab under the "ARTIFACTS" holder (sibling order = slot order).
        public Artifact GetArtifact(GameObject prefab)
        {
            if (prefab == null) return null;
            var holder = transform.Find("ARTIFACTS");
            if (holder == null) { holder = new GameObject("ARTIFACTS").transform; holder.SetParent(transform, false); }
            var go = Instantiate(prefab, holder);
            go.name = prefab.name;
            return go.GetComponent<Artifact>();
        }
        public bool IsRepeatableArtifactFallback(GameObject prefab) { return Array.IndexOf(repeatableFallbacks, prefab) >= 0; }
        [MethodImpl(MethodImplOptions.NoInlining)] public bool TrySpendReroll() { if (rerolls <= 0) return false; rerolls--; return true; }
        [MethodImpl(MethodImplOptions.NoInlining)] public int GetRerollCount() { return rerolls; }
    }
}
