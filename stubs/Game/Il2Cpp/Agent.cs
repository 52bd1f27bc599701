// Stand-in for the game's Agent (base of enemies, neutrals, vehicles and structures): health, damage, death, pooling.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2Cpp
{
    public class Agent : MonoBehaviour
    {
        public Agent() { }
        public Agent(IntPtr pointer) { }
        public bool ally, enemy, structure, vehicle, isBoss;
        public bool absorbed, declaredDead, suppressItemDrops;
        public string agentName;
        public float maxHP = 100f, currentHP = 100f, currentMaxHP = 100f, virtualHP = 100f, baseCalculatedMaxHP = 100f;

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
