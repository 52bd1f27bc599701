using System.Collections.Generic;
using Il2Cpp;
using UnityEngine;

namespace WanderNet;

/// <summary>Coins on the ground, owned by the host.
///
/// Guests drop no coins of their own (their enemies are puppets that die without rewards), so
/// the host announces every coin it adds (CSpawn) and every coin that leaves (CRemove); a guest
/// shows a copy of each, and when it picks one up it tells the host (CCollect), which removes
/// the coin so it is gone everywhere.</summary>
public static class Coins
{
    public static int Collected;
    public static int Sent, Recv, Shown, Picked;
    private static bool applying;   // our own removal of a coin the host took away: no echo
    private static int nextId = 1;
    private static readonly Dictionary<int, ItemV2> byId = new Dictionary<int, ItemV2>();
    private static readonly Dictionary<nint, int> idOf = new Dictionary<nint, int>();

    private static bool InRun => Session.Active && Sync.Scene == "MAIN SCENE" && GM.gm != null && GM.gm.am != null;

    public static void Reset()
    {
        byId.Clear(); idOf.Clear();
        nextId = 1;
    }

    public static string Report() =>
        $"coins collected={Collected} tracked={byId.Count} sent={Sent} recv={Recv} shown={Shown} picked={Picked}";

    private static void Forget(ItemV2 it, out int id)
    {
        if (!idOf.TryGetValue(it.Pointer, out id)) { id = 0; return; }
        idOf.Remove(it.Pointer);
        byId.Remove(id);
    }

    // ---------------- host ----------------

    /// <summary>AM.AddCoin ran (on every machine): the host announces the coin.</summary>
    public static void HostAdded(ItemV2 it)
    {
        if (!Session.IsHost || !InRun || it == null || idOf.ContainsKey(it.Pointer)) return;
        int id = nextId++;
        byId[id] = it; idOf[it.Pointer] = id;
        var w = new W(Msg.CSpawn, 0);
        w.b.Write(id);
        w.S(Enemies.PrefabName(it.gameObject));
        w.V3(it.transform.position);
        Session.Broadcast(w.Bytes(), true, 255, true);
        Sent++;
    }

    /// <summary>AM.RemoveCoin is about to run on the host: the coin leaves every machine.</summary>
    public static void HostRemoved(ItemV2 it)
    {
        if (!Session.Active || it == null) return;
        Forget(it, out int id);
        if (id == 0) return;
        var w = new W(Msg.CRemove, 0);
        w.b.Write(id);
        Session.Broadcast(w.Bytes(), true, 255, true);
    }

    // ---------------- guest ----------------

    /// <summary>AM.RemoveCoin is about to run on a guest: a pickup of a host coin goes to the
    /// host; a removal the host asked for goes nowhere.</summary>
    public static void ClientRemoved(ItemV2 it)
    {
        if (it == null) return;
        Forget(it, out int id);
        if (applying || id == 0) return;
        var w = new W(Msg.CCollect, Session.MyId);
        w.b.Write(id);
        Session.ToHost(w.Bytes(), true);
        Picked++;
    }

    private static ItemV2 Template(string prefab)
    {
        foreach (var t in Resources.FindObjectsOfTypeAll<ItemV2>())
            if (t != null && !idOf.ContainsKey(t.Pointer) && Enemies.PrefabName(t.gameObject) == prefab) return t;
        return null;
    }

    private static void Show(int id, string prefab, Vector3 pos)
    {
        if (byId.ContainsKey(id)) return;
        var t = Template(prefab);
        if (t == null) { Mod.Log.Warning($"coin: no '{prefab}' to copy"); return; }
        var go = Object.Instantiate(t.gameObject, pos, Quaternion.identity);
        go.SetActive(true);
        var it = go.GetComponent<ItemV2>();
        byId[id] = it; idOf[it.Pointer] = id;
        var am = GM.gm.am;
        if (!am.allCoinsInGame.Contains(it)) am.AddCoin(it);
        Shown++;
    }

    public static void Handle(byte from, R r)
    {
        if (!InRun) return;
        int id = r.b.ReadInt32();
        Recv++;
        switch (r.type)
        {
            case Msg.CSpawn:
                if (Session.IsClient) Show(id, r.b.ReadString(), r.V3());
                return;
            case Msg.CRemove:
                if (!Session.IsClient || !byId.TryGetValue(id, out var gone)) return;
                applying = true;
                try { if (gone != null) gone.DespawnSuppressedPickup(); else byId.Remove(id); }
                finally { applying = false; }
                return;
            case Msg.CCollect:
                // The guest has the coin's value already; on the host it just disappears, and
                // HostRemoved tells everyone.
                if (!Session.IsHost || !byId.TryGetValue(id, out var it)) return;
                if (it != null) it.DespawnSuppressedPickup(); else byId.Remove(id);
                Score.CoinFor(from);
                return;
        }
    }
}
