// Stand-in for the game's Agent (base of enemies, neutrals, vehicles and structures): health, damage, death, pooling.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2Cpp
{
    public class Agent : MonoBehaviour
    {
        static readonly Dictionary<IntPtr, Agent> byPointer = new Dictionary<IntPtr, Agent>();

        public Agent() { }
        // A wrapper made from a native pointer, as interop code does: it reads the same agent's game
        // fields (module arrays are shared, so their targets can be set) but is not a live object itself.
        public Agent(IntPtr pointer)
        {
            // Fields are copied once, so later writes to value fields such as currentHP on this
            // wrapper never reach the live agent. A pointer that was never registered leaves every
            // field at its default. Il2CppInterop wrappers differ: they read and write the native
            // object itself.
            if (byPointer.TryGetValue(pointer, out var o))
                for (var t = GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
                    if (t.IsInstanceOfType(o))
                        foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                            f.SetValue(this, f.GetValue(o));
            DestroyImmediate(this);
        }
        public bool ally, enemy, structure, vehicle, isBoss;
        public bool absorbed, declaredDead, suppressItemDrops;
        public string agentName;
        public float maxHP = 100f, currentHP = 100f, currentMaxHP = 100f, virtualHP = 100f, baseCalculatedMaxHP = 100f;

        void Awake() { byPointer[Pointer] = this; }
        void OnDestroy() { byPointer.Remove(Pointer); }
        void Start() { if (GM.gm != null && GM.gm.am != null) GM.gm.am.AddAgent(this); }
        void Update() { UpdateAgent(); }

        [MethodImpl(MethodImplOptions.NoInlining)] public virtual void UpdateAgent() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public virtual void TakeDamage(float damage, bool crit, int type, bool silent) { Hurt(damage); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void TakeDamageWithArtifactKillEffectSuppression(float damage, bool crit, int type, bool silent) { Hurt(damage); }
        public void ApplyDamage() { } // damage is applied at once here, so nothing is queued
        [MethodImpl(MethodImplOptions.NoInlining)] public virtual void Death() { Die(); }
        [MethodImpl(MethodImplOptions.NoInlining)] public virtual void GetAbsorbed() { absorbed = true; Die(); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void EnterGameOverState() { enabled = false; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void Despawn() { DestroyNonPooledAgent(); }
        public void DespawnWithDeathFeedbackNoRewards() { suppressItemDrops = true; declaredDead = true; Despawn(); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void RequestPoolingReclaim() { PoolingReclaim(); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void PoolingReclaim() { DestroyNonPooledAgent(); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void DestroyNonPooledAgent()
        {
            if (GM.gm != null && GM.gm.am != null) GM.gm.am.RemoveAgent(this);
            Destroy(gameObject);
        }

        protected void Hurt(float damage)
        {
            if (declaredDead) return;
            currentHP -= damage; virtualHP = currentHP;
            if (currentHP <= 0f) { currentHP = 0f; Death(); }
        }
        protected void Die() { if (declaredDead) return; declaredDead = true; DestroyNonPooledAgent(); }
    }
}
