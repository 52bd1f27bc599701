// Stand-in for the game's AgentVehicle (enemy vehicle): chases a target rigidbody, aims its attack modules, may sit down.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2Cpp
{
    public class AgentVehicle : Agent
    {
        public AgentVehicle() { vehicle = true; }
        public AgentVehicle(IntPtr pointer) : base(pointer) { }
        public Rigidbody target;
        public bool hasAttacks, evasiveSitDown, sitting;
        public AgentVehicleSkin avs;
        public AttackModule[] attackModules = new AttackModule[0];

        [MethodImpl(MethodImplOptions.NoInlining)] public override void UpdateAgent() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public override void TakeDamage(float damage, bool crit, int type, bool silent) { Hurt(damage); }
        [MethodImpl(MethodImplOptions.NoInlining)] public override void Death() { Die(); }
        [MethodImpl(MethodImplOptions.NoInlining)] public override void GetAbsorbed() { absorbed = true; Die(); }
        public void SetAttackModulesTarget(Rigidbody rb) { foreach (var m in attackModules) if (m != null) m.target = rb; }
    }
}
