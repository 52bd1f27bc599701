// Stand-in for the game's VM: the player's vehicle (health, damage, death, status effects, mounted modules and slot counts).
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Il2Cpp
{
    public class VM : MonoBehaviour
    {
        public class Stats { public float maxHP = 100f; }

        public GM gm;
        public Rigidbody rb;
        public VS vs;
        public VP vp;
        public InputAction aim = new InputAction("Aim");
        public Stats vmBaseStats = new Stats();
        public float currentHP = 100f, maxHP = 100f, mapHardRadius = 500f;
        public bool dead;
        public int vehicleSizeRank, canAbsorbVehiclesOfSizeRank;
        public float stunnedUntil, slowedUntil, burningUntil, airborneUntil;   // airborne: a knock-up's time in the air
        public Il2CppSystem.Collections.Generic.List<Module2> allModules2 = new Il2CppSystem.Collections.Generic.List<Module2>();
        public int frontSlots = 1, sideSlots = 2, backSlots = 1, topSlots = 1;
        public int frontSlotsTaken, sideSlotsTaken, backSlotsTaken, topSlotsTaken;

        void Awake() { if (rb == null) rb = GetComponent<Rigidbody>(); if (vs == null) vs = GetComponentInChildren<VS>(true); if (vp == null) vp = GetComponentInChildren<VP>(true); }
        void Start() { if (gm == null) gm = GM.gm; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamage(float damage, int damageType, bool ignoreArmor)
        {
            if (dead) return;
            currentHP -= damage;
            if (currentHP <= 0f) { currentHP = 0f; Death(); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Death()
        {
            if (dead) return;
            dead = true; currentHP = 0f;
            var g = gm != null ? gm : GM.gm;
            if (g != null) g.EnterGameOver();
        }

        [MethodImpl(MethodImplOptions.NoInlining)] public void GetAbsorbed() { Death(); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnCollisionEnter(Collider other) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void KnockedUp(float force) { if (rb != null) rb.AddForce(Vector3.up * force, ForceMode.VelocityChange); airborneUntil = Time.time + 2f * force / 9.81f; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnGetStunned(float duration) { stunnedUntil = Time.time + duration; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnGetSlowed(float duration) { slowedUntil = Time.time + duration; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnBurn(float duration) { burningUntil = Time.time + duration; StartCoroutine(new _BurningProcess_d__372(0) { __4__this = this, duration = duration }); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void Heal(float amount) { if (!dead) currentHP = Mathf.Min(maxHP, currentHP + amount); }

        public float GetMapHardRadius() => mapHardRadius;
        public void UnblockCoinCollection() { }

        public void RebuildModuleSlotUsage()
        {
            frontSlotsTaken = sideSlotsTaken = backSlotsTaken = topSlotsTaken = 0;
            foreach (var m in allModules2)
            {
                if (m == null) continue;
                switch (m.mountedSlotKind)
                {
                    case Module2.SlotKind.Front: frontSlotsTaken++; break;
                    case Module2.SlotKind.Side: sideSlotsTaken++; break;
                    case Module2.SlotKind.Back: backSlotsTaken++; break;
                    case Module2.SlotKind.Top: topSlotsTaken++; break;
                }
            }
        }

        public Module2.SlotKind FreeSlotFor(Module2 m)
        {
            if (m == null) return Module2.SlotKind.None;
            if (m.frontSlot && frontSlotsTaken < frontSlots) return Module2.SlotKind.Front;
            if (m.sideSlot && sideSlotsTaken < sideSlots) return Module2.SlotKind.Side;
            if (m.backSlot && backSlotsTaken < backSlots) return Module2.SlotKind.Back;
            if (m.topSlot && topSlotsTaken < topSlots) return Module2.SlotKind.Top;
            return Module2.SlotKind.None;
        }

        public bool HasFreeModuleSlot(Module2 m) => FreeSlotFor(m) != Module2.SlotKind.None;

        // Burning: a little damage every half second for the duration.
        public sealed class _BurningProcess_d__372 : IEnumerator
        {
            public int __1__state;
            public object __2__current;
            public VM __4__this;
            public float duration, damagePerTick = 2f;
            float left;
            public _BurningProcess_d__372(int state) { __1__state = state; }
            public object Current => __2__current;
            public void Reset() { }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public bool MoveNext()
            {
                if (__1__state == 0) left = duration;
                else { left -= 0.5f; if (__4__this != null && !__4__this.dead) __4__this.TakeDamage(damagePerTick, 1, false); }
                __1__state = 1;
                if (left <= 0f || __4__this == null || __4__this.dead) return false;
                __2__current = new WaitForSeconds(0.5f);
                return true;
            }
        }
    }
}
