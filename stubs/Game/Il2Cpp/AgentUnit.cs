// Stand-in for the game's AgentUnit (walking enemy unit): walks to the player, attacks, shoots, and its animation/VFX hooks.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2Cpp
{
    public class AgentUnit : Agent
    {
        public AgentUnit() { }
        public AgentUnit(IntPtr pointer) : base(pointer) { }

        public float moveSpeed = 6f, reach = 2.5f;
        public GameObject shot;          // its projectile, fired at the player on its next update once asked
        public bool shootNext;
        public int attackAnimations;     // times the attack animation was (re)started
        public string attackEffect;      // what its attack does besides damage: "stun", "slow", "knock" or null

        // Walks toward the player it targets (GM.gm.vm) and stops within reach.
        [MethodImpl(MethodImplOptions.NoInlining)] public override void UpdateAgent()
        {
            var vm = GM.gm != null && GM.gm.gameplayRoundStarted ? GM.gm.vm : null;
            if (vm == null) return;
            Vector3 p = transform.position, d = vm.transform.position - p;
            d.y = 0f;
            if (shootNext && shot != null)
            {
                shootNext = false;
                Instantiate(shot, p + Vector3.up, Quaternion.identity).GetComponent<ProjectileV2>().StartSetup(vm.transform.position, this);
            }
            if (d.magnitude <= reach) return;
            transform.position = p + d.normalized * Mathf.Min(moveSpeed * Time.deltaTime, d.magnitude - reach);
            transform.rotation = Quaternion.LookRotation(d.normalized);
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public override void TakeDamage(float damage, bool crit, int source, bool silent) { Hurt(damage); }
        [MethodImpl(MethodImplOptions.NoInlining)] public override void Death() { Die(); }
        [MethodImpl(MethodImplOptions.NoInlining)] public override void GetAbsorbed() { Die(); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void Attack()
        {
            RestartAttackAnimation();
            var vm = GM.gm != null ? GM.gm.vm : null;
            if (vm == null) return;
            vm.TakeDamage(1f, 0, false);
            if (attackEffect == "stun") vm.OnGetStunned(3f);
            else if (attackEffect == "slow") vm.OnGetSlowed(3f);
            else if (attackEffect == "knock") vm.KnockedUp(15f);
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public void RestartAttackAnimation() { attackAnimations++; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void RestartChargeAnimation(bool on) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void TriggerUnitBoundAttackVFX() { }
    }
}
