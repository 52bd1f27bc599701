// Stand-in for the game's Magnet: a pickup that, once the player reaches it, pulls in every coin on the stage.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2Cpp
{
    public class Magnet : MonoBehaviour
    {
        public bool absorbed;
        public float pickRange = 5f;

        void Update()
        {
            var vm = GM.gm != null ? GM.gm.vm : null;
            if (!absorbed && vm != null && (vm.transform.position - transform.position).magnitude <= pickRange) Absorb();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Absorb()
        {
            if (absorbed) return;
            absorbed = true;
            foreach (var coin in FindObjectsOfType<ItemV2>()) coin.OnCollect();
            SelfDestroy();
        }

        public void SelfDestroy() { absorbed = true; Destroy(gameObject); }
    }
}
