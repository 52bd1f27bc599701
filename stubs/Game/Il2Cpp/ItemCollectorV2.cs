// Stand-in for the game's ItemCollectorV2 (the player's pickup collector): credits a pickup's value.
using System;
using UnityEngine;

namespace Il2Cpp
{
    public class ItemCollectorV2 : MonoBehaviour
    {
        public float coinValue = 1f;

        public void GetItemValue(ItemV2 item)
        {
            if (item == null || GM.gm == null) return;
            var s = item.GetComponent<AddSilverOnPickup>();
            if (s != null) s.AddSilver(); else GM.gm.collectedSilver += coinValue;
        }
    }
}
