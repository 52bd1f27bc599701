using HarmonyLib;

namespace WanderNet
{
    // While players are alive, stop the game from freezing the enemies:
    // both the mode-wide AM.EnterGameOverMode and the per-agent
    // EnterGameOverState are short-circuited.
    [HarmonyPatch(typeof(Il2Cpp.AM), nameof(Il2Cpp.AM.EnterGameOverMode))]
    internal static class Patch_NoAgentGameOver
    {
        public static int Blocked;
        static bool Prefix()
        {
            // With no session, no other players, or the whole team down, the freeze is allowed.
            if (!Session.Active || Down.TeamIsOver || Session.Players.Count == 0) return true;
            Blocked++;
            Session.L("Kept the enemies going - someone is still alive");
            return false;
        }
    }

    [HarmonyPatch(typeof(Il2Cpp.Agent), nameof(Il2Cpp.Agent.EnterGameOverState))]
    internal static class Patch_NoAgentGameOverState
    {
        static bool Prefix()
        {
            // The same rule as the mode-wide patch, applied to each agent.
            return !Session.Active || Down.TeamIsOver || Session.Players.Count == 0;
        }
    }
}
