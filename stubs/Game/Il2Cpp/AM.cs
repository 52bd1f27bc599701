// Stand-in for the game's AM (agent manager): lists of live agents, coins and mines, neutral culling, game-over freeze.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using Il2CppSystem.Collections.Generic;

namespace Il2Cpp
{
    public class AM : MonoBehaviour
    {
        public List<Agent> allAgentsInGame = new List<Agent>(), allEnemiesInGame = new List<Agent>(),
            allVehiclesInGame = new List<Agent>(), allPassivesInGame = new List<Agent>(), cameraCulledNeutralAgents = new List<Agent>();
        public List<ItemV2> allCoinsInGame = new List<ItemV2>();
        public List<Mine> allMinesInGame = new List<Mine>();
        public bool gameOverState;

        static void Put(List<Agent> l, Agent a) { if (!l.Contains(a)) l.Add(a); }

        [MethodImpl(MethodImplOptions.NoInlining)] public void AddAgent(Agent a)
        {
            if (a == null) return;
            Put(allAgentsInGame, a);
            if (a.enemy) Put(allEnemiesInGame, a);
            if (a.vehicle) Put(allVehiclesInGame, a);
            if (!a.enemy && !a.ally) Put(allPassivesInGame, a);
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public void RemoveAgent(Agent a)
        {
            allAgentsInGame.Remove(a); allEnemiesInGame.Remove(a); allVehiclesInGame.Remove(a);
            allPassivesInGame.Remove(a); cameraCulledNeutralAgents.Remove(a);
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public void AddCoin(ItemV2 c) { if (c != null && !allCoinsInGame.Contains(c)) allCoinsInGame.Add(c); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void RemoveCoin(ItemV2 c) { allCoinsInGame.Remove(c); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void DeactivateNeutralAgent(Agent a) { if (a == null) return; a.gameObject.SetActive(false); Put(cameraCulledNeutralAgents, a); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void ActivateNeutralAgent(Agent a) { if (a == null) return; cameraCulledNeutralAgents.Remove(a); a.gameObject.SetActive(true); }
        // Camera culling of neutrals: far ones sleep, near ones wake (checked twice a second).
        float cullT;
        public float neutralCullDistance = 80f;
        [MethodImpl(MethodImplOptions.NoInlining)] public void CheckNeutralActiveState()
        {
            var vm = GM.gm != null ? GM.gm.vm : null;
            if (vm == null || Time.time < cullT) return;
            cullT = Time.time + 0.5f;
            var at = vm.transform.position;
            foreach (var a in allPassivesInGame.ToArray())
                if (a != null && a.gameObject.activeSelf && (a.transform.position - at).magnitude > neutralCullDistance) DeactivateNeutralAgent(a);
            foreach (var a in cameraCulledNeutralAgents.ToArray())
                if (a != null && (a.transform.position - at).magnitude <= neutralCullDistance) ActivateNeutralAgent(a);
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public void EnterGameOverMode()
        {
            gameOverState = true;
            foreach (var a in allAgentsInGame.ToArray()) if (a != null) a.EnterGameOverState();
        }

        void Update() { CheckNeutralActiveState(); }
    }
}
