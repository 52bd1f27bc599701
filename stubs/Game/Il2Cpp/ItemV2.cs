// Stand-in for the game's ItemV2 (ground pickup such as a coin): registers with AM, is collected or despawned.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2Cpp
{
    public class ItemV2 : MonoBehaviour
    {
        void Start() { if (GM.gm != null && GM.gm.am != null) GM.gm.am.AddCoin(this); }

        [MethodImpl(MethodImplOptions.NoInlining)] public void OnCollect() { Remove(); }
        public void DespawnSuppressedPickup() { Remove(); }
        void Remove()
        {
            if (GM.gm != null && GM.gm.am != null) GM.gm.am.RemoveCoin(this);
            Destroy(gameObject);
        }
    }
}
