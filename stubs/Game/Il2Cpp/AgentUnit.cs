// Stand-in for the game's AgentUnit (walking enemy unit): attack and its animation/VFX hooks.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2Cpp
{
    public class AgentUnit : Agent
    {
        public AgentUnit() { }
        public AgentUnit(IntPtr pointer) : base(pointer) { }

        [MethodImpl(MethodImplOptions.NoInlining)] public override void UpdateAgent() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public override void TakeDamage(float damage, bool crit, int source, bool silent) { Hurt(damage); }
        [MethodImpl(MethodImplOptions.NoInlining)] public override void Death() { Die(); }
        [MethodImpl(MethodImplOptions.NoInlining)] public override void GetAbsorbed() { Die(); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void Attack() { RestartAttackAnimation(); if (GM.gm != null && GM.gm.vm != null) GM.gm.vm.TakeDamage(1f, 0, false); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void RestartAttackAnimation() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void RestartChargeAnimation(bool on) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void TriggerUnitBoundAttackVFX() { }
    }
}
