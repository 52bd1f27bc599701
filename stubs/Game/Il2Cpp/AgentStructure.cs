// Stand-in for the game's AgentStructure (enemy fortress/building): attack modules locked on a target.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2Cpp
{
    public class AgentStructure : Agent
    {
        public AgentStructure() { structure = true; }
        public AgentStructure(IntPtr pointer) : base(pointer) { }
        public bool hasAttacks;
        public AttackModule[] attackModules = new AttackModule[0];

        [MethodImpl(MethodImplOptions.NoInlining)] public override void UpdateAgent() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public override void TakeDamage(float damage, bool crit, int type, bool silent) { Hurt(damage); }
        [MethodImpl(MethodImplOptions.NoInlining)] public override void Death() { Die(); }
    }
}
