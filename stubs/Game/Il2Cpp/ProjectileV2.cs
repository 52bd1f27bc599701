// Stand-in for the game's ProjectileV2: an enemy shot flying to a target point, hitting the player directly or by blast radius.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2Cpp
{
    public class ProjectileV2 : MonoBehaviour
    {
        public Vector3 targetPos;
        public Agent ownerAgentAtLaunch;
        public Transform owner;
        public float damage = 10f, speed = 30f, aoeDamageRadius, hitRadius = 2f;
        public bool firedByEnemy = true, homing, hasImpactZoneIndicator, selfDestroyStarted;
        public GameObject impactZoneIndicator, skin, effectOnImpact;
        bool launched;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartSetup(Vector3 target, Agent shooter)
        {
            targetPos = target; ownerAgentAtLaunch = shooter;
            if (shooter != null) owner = shooter.transform;
            BeginProjectileLifecycle();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BeginProjectileLifecycle() { launched = true; selfDestroyStarted = false; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Transform GetCurrentLockOnTargetTransform()
        {
            var vm = GM.gm != null ? GM.gm.vm : null;
            return vm != null ? vm.transform : null;
        }

        void Update()
        {
            if (!launched || selfDestroyStarted) return;
            if (homing) { var t = GetCurrentLockOnTargetTransform(); if (t != null) targetPos = t.position; }
            transform.position = Vector3.MoveTowards(transform.position, targetPos, speed * Time.deltaTime);
            if ((transform.position - targetPos).sqrMagnitude > 0.01f) return;
            if (!firedByEnemy) HitEnemy();
            else if (aoeDamageRadius > 0f) AOEDamage();
            else if (VehicleWithin(hitRadius)) DealDamageToPlayer();
            SelfDestroy();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AOEDamage()
        {
            var vm = GM.gm != null ? GM.gm.vm : null;
            if (vm != null && (vm.transform.position - transform.position).magnitude <= aoeDamageRadius) DealDamageToPlayer();
        }

        // It lands on a player's vehicle: any vehicle body in reach of where it came down.
        bool VehicleWithin(float r)
        {
            foreach (var v in FindObjectsOfType<VM>()) if ((v.transform.position - transform.position).magnitude <= r) return true;
            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DealDamageToPlayer()
        {
            var vm = GM.gm != null ? GM.gm.vm : null;
            if (vm != null) vm.TakeDamage(damage, 0, false);
        }

        // A player's shot hurts the enemy it lands on.
        void HitEnemy()
        {
            foreach (var a in FindObjectsOfType<Agent>())
                if (a.enemy && (a.transform.position - transform.position).magnitude <= hitRadius + 1f) { a.TakeDamage(damage, false, 0, false); return; }
        }

        public void SelfDestroy() { selfDestroyStarted = true; Destroy(gameObject); }
    }
}
