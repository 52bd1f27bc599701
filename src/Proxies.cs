using System.Collections.Generic;
using UnityEngine;
using Il2Cpp;

namespace WanderNet;

/// Host: a stand-in body for each guest so enemies can target them; hits on it are relayed.
/// Client: ClientHit -> vm.TakeDamage for real.
public static class Proxies
{
    public static VM RealVM;                 // the vehicle the host is running as
    static readonly Dictionary<byte, Proxy> byId = new();
    static readonly Dictionary<nint, byte> byVm = new();

    class Proxy { public byte id; public GameObject go; public VM vm; public Rigidbody rb; }
    public static int HitsSent, HitsRecv, Retargets;

    public static int HostHits;
    static int snapFrame = -1;
    /// <summary>
    /// Fixed capacity of 16 bodies: the host's own player takes slot 0, and guests beyond the limit
    /// are left out of targeting for that frame.
    /// </summary>
    static readonly VM[] snapVm = new VM[16]; // avoid .net dictionary enumeration in iteration. 
    static readonly float[] snapX = new float[16], snapZ = new float[16];
    static int snapN;
    static void Snapshot()
    {
        snapFrame = Time.frameCount; snapN = 0;
        // The host's own body is a target only while alive, not downed or bleeding out, and active
        // in the scene.
        if (RealVM != null && !RealVM.WasCollected && !RealVM.dead && !Down.MyDown
            && !Revive.Bleeding && RealVM.gameObject.activeInHierarchy)
        {
            var p = RealVM.transform.position;
            snapVm[0] = RealVM; snapX[0] = p.x; snapZ[0] = p.z; snapN = 1;
        }
        foreach (var pp in byId.Values)
        {
            if (snapN >= snapVm.Length) break;
            if (pp.go == null || !pp.go.activeSelf || pp.vm.dead) continue;
            var p = pp.go.transform.position;
            snapVm[snapN] = pp.vm; snapX[snapN] = p.x; snapZ[snapN] = p.z;
            snapN++;
        }
    }
    public static int FxSent, FxRecv;
    public static VM AnyProxy()
    {
        foreach (var pp in byId.Values)
            if (pp.go != null && pp.go.activeSelf) return pp.vm;
        return null;
    }
    public static bool IsProxy(VM v) => v != null && byVm.ContainsKey(v.Pointer);
    public static bool Any => byId.Count > 0;
    public static VM Of(byte id) => byId.TryGetValue(id, out var p) && p.go != null && p.go.activeSelf ? p.vm : null;

    /// <summary>Nearest live body on the ground plane - the host's own player or an active proxy -
    /// computed once per FRAME, then answered from a frame-local snapshot.</summary>
    public static VM Nearest(Vector3 pos)
    {
        if (snapFrame != Time.frameCount) Snapshot();
        if (snapN == 0) return null;
        // With a non-empty snapshot this always returns some body, however far; use NearestWithin
        // when reach matters.
        int best = 0; float bd = float.MaxValue;
        for (int i = 0; i < snapN; i++)
        {
            float dx = snapX[i] - pos.x, dz = snapZ[i] - pos.z, d = dx * dx + dz * dz;
            if (d < bd) { bd = d; best = i; }
        }
        return snapVm[best];
    }

    /// <summary>Any targetable body at all - reach is checked separately.</summary>
    public static bool AnyTarget()
    {
        if (snapFrame != Time.frameCount) Snapshot();
        return snapN > 0;
    }

    public static VM NearestWithin(Vector3 pos, float reach)
    {
        if (snapFrame != Time.frameCount) Snapshot();
        VM best = null; float reach2 = reach * reach;
        for (int i = 0; i < snapN; i++)
        {
            float dx = snapX[i] - pos.x, dz = snapZ[i] - pos.z, d = dx * dx + dz * dz;
            // Each match shrinks the radius to the found distance, so the last body kept is the
            // closest within reach.
            if (d <= reach2) { reach2 = d; best = snapVm[i]; }
        }
        return best;
    }
    public static VM OfObject(GameObject g)
    {
        if (g == null || byId.Count == 0) return null;
        foreach (var p in byId.Values)
            if (p.go != null && p.go.Pointer == g.Pointer) return p.vm;
        return null;
    }

    public static void Reset()
    {
        foreach (var p in byId.Values) if (p.go != null) UnityEngine.Object.Destroy(p.go);
        byId.Clear(); byVm.Clear();
        RealVM = null;
    }

    public static void Tick()
    {
        // Proxies exist only on the host during a run; leaving the run scene or losing the game
        // manager tears them all down.
        if (!Session.IsHost || Sync.Scene != "MAIN SCENE" || Il2Cpp.GM.gm == null
            || (Il2Cpp.GM.gm.vm == null && byId.Count == 0))
        {
            if (byId.Count > 0) Reset();
            return;
        }

        // The host's body is remembered separately so a proxy that the game briefly treats as its
        // player is never taken for the real one.
        if (Il2Cpp.GM.gm.vm != null && !Il2Cpp.GM.gm.vm.WasCollected && !IsProxy(Il2Cpp.GM.gm.vm))
            RealVM = Il2Cpp.GM.gm.vm;
        if (RealVM != null && RealVM.WasCollected) RealVM = null;

        foreach (var p in Session.Players.Values)
        {
            // A guest counts as present only with state received in the last 10 s, in the run
            // scene and with HP above zero; otherwise its proxy is hidden rather than destroyed.
            bool want = p.hasState && p.scene == "MAIN SCENE" && Time.unscaledTime - p.lastRecv < 10f && p.hp > 0;
            byId.TryGetValue(p.id, out var proxy);
            if (!want)
            {
                if (proxy != null && proxy.go != null) proxy.go.SetActive(false);
                continue;
            }
            if (proxy == null || proxy.go == null) proxy = Create(p.id);
            // Create fails until the host's own body exists, since the proxy copies its layer, tag
            // and stats.
            if (proxy == null) continue;
            if (!proxy.go.activeSelf) proxy.go.SetActive(true);

            // EXTRAPOLATE. Snapping straight to the last packet only steps forward as often as
            // packets arrive, which reads as a jump. Project along their reported velocity by the
            // packet's age plus half the round trip, capped at 0.3s.
            float ahead = UnityEngine.Time.unscaledTime - p.lastRecv;
            // Bots have no network link, so they are projected only by the age of their state.
            int rt = p.bot ? -1 : Net.Rtt(p.peer, out _);
            if (rt > 0) ahead += rt / 2000f;
            // Example: a 100 ms old packet with 120 ms round trip projects 0.16 s ahead; anything
            // past 0.3 s is held at 0.3 s.
            ahead = Mathf.Clamp(ahead, 0f, 0.3f);
            // Vertical velocity is dropped so the projection stays on the ground plane.
            var v = p.vel; v.y = 0;
            proxy.rb.MovePosition(p.targetPos + v * ahead);
            proxy.go.transform.rotation = Quaternion.Euler(0, p.rotY, 0);
            // mirror the guest's HP onto the proxy
            try { proxy.vm.currentHP = p.hp; proxy.vm.maxHP = p.maxHp; proxy.vm.dead = p.hp <= 0; } catch { }
        }

        // drop proxies whose guests left
        var gone = new List<byte>();
        // Removals are collected first because the dictionary cannot be changed while it is being
        // enumerated.
        foreach (var kv in byId) if (!Session.Players.ContainsKey(kv.Key)) gone.Add(kv.Key);
        foreach (var id in gone)
        {
            var p = byId[id];
            if (p.go != null) { byVm.Remove(p.vm.Pointer); UnityEngine.Object.Destroy(p.go); }
            byId.Remove(id);
        }
    }

    static Proxy Create(byte id)
    {
        var real = RealVM;
        if (real == null || real.WasCollected) return null;
        var go = new GameObject("WN_Proxy_" + id);
        go.layer = real.gameObject.layer;
        try { go.tag = real.gameObject.tag; } catch { }
        // Kinematic body without gravity, moved by MovePosition from the guest's synced state,
        // so it stands up straight and never fights the physics.
        var rb = go.AddComponent<Rigidbody>();
        rb.isKinematic = true; rb.useGravity = false;
        rb.interpolation = RigidbodyInterpolation.Interpolate;
        var col = go.AddComponent<SphereCollider>();
        float r = 2f;
        // Radius takes the larger horizontal half-extent of the host's collider, at least 1,
        // falling back to 2 when none is found.
        try { var c = real.GetComponentInChildren<Collider>(); if (c != null) r = Mathf.Max(1f, Mathf.Max(c.bounds.extents.x, c.bounds.extents.z)); } catch { }
        col.radius = r; col.center = new Vector3(0, 0.5f, 0);
        var vm = go.AddComponent<VM>();
        // The component is disabled so the game's own update logic never drives the proxy; it only
        // carries fields that enemies and hits read.
        vm.enabled = false;
        try
        {
            vm.rb = rb; vm.gm = Il2Cpp.GM.gm;
            vm.vmBaseStats = real.vmBaseStats; vm.vehicleSizeRank = real.vehicleSizeRank;
            // A size rank of -1 keeps the proxy from absorbing anything.
            vm.canAbsorbVehiclesOfSizeRank = -1;
            vm.maxHP = 100; vm.currentHP = 100;
        }
        catch (System.Exception e) { Mod.Log.Warning("proxy setup: " + e.Message); }
        var proxy = new Proxy { id = id, go = go, vm = vm, rb = rb };
        // The reverse map by native pointer lets damage and effect patches find the guest id from
        // the VM they receive.
        byId[id] = proxy; byVm[vm.Pointer] = id;
        Session.L($"Enemies can now target {Session.NameOf(id)}");
        return proxy;
    }

    /// <summary>Host: is an active guest proxy within r of this point on the ground plane?</summary>

    public static bool NearGuest(UnityEngine.Vector3 pos, float r)
    {
        float r2 = r * r;
        foreach (var p in byId.Values)
        {
            if (p.go == null || !p.go.activeSelf) continue;
            var d = p.go.transform.position - pos; d.y = 0;
            if (d.sqrMagnitude < r2) return true;
        }
        return false;
    }

    public static bool AnyGuestInRun
    {
        get
        {
            foreach (var p in byId.Values)
                if (p.go != null && p.go.activeSelf) return true;
            return false;
        }
    }

    /// <summary>Host-side knockback on a guest: the impulse is relayed to THAT client's real player
    /// (or handed to the bot). Throttled per proxy - one swing can hit a guest several times
    /// and the client does not need ten impulses.</summary>
    static readonly System.Collections.Generic.Dictionary<nint, float> lastPush = new();
    public static void ForwardPush(VM proxy, UnityEngine.Vector3 impulse)
    {
        if (!byVm.TryGetValue(proxy.Pointer, out byte id)) return;
        // At most one impulse per proxy every 0.4 s; later pushes in that window are dropped, not
        // merged.
        if (lastPush.TryGetValue(proxy.Pointer, out float t) && UnityEngine.Time.unscaledTime - t < 0.4f) return;
        lastPush[proxy.Pointer] = UnityEngine.Time.unscaledTime;
        // Bots take the push locally and never reach the network.
        if (Session.Players.TryGetValue(id, out var bp) && bp.bot) { Bots.Push(id, impulse); return; }
        var w = new W(Msg.PlayerFx, 0);
        // Kind 4 is the push; kinds 0 to 3 are status effects and share the same message layout up
        // to the float value.
        w.b.Write((byte)4);
        w.b.Write(impulse.magnitude); // sent but unused by the receiver
        w.b.Write(impulse.x); w.b.Write(impulse.y); w.b.Write(impulse.z);
        var bytes = w.Bytes();
        Net.Send(Session.PeerOf(id), reliable: true, bytes, bytes.Length);
        PushSent++;
    }
    public static int PushSent, PushRecv;
    public static void ClientFx(R r)
    {
        byte kind = r.b.ReadByte(); float v = r.b.ReadSingle();
        if (kind == 4)
        {
            var imp = new UnityEngine.Vector3(r.b.ReadSingle(), r.b.ReadSingle(), r.b.ReadSingle());
            PushRecv++;
            var vm = Il2Cpp.GM.gm != null ? Il2Cpp.GM.gm.vm : null;
            // Pushes arriving while dead or in a menu are discarded, not queued.
            if (vm == null || vm.dead || Sync.InMenu) return;
            try { if (vm.rb != null) vm.rb.AddForce(imp, ForceMode.VelocityChange); }
            catch (System.Exception e) { Mod.Log.Warning("push: " + e.Message); }
            return;
        }
        FxRecv++;
        var target = Il2Cpp.GM.gm != null ? Il2Cpp.GM.gm.vm : null;
        if (target == null || target.dead || Sync.InMenu) return;
        // This flag lets relayed effects pass the menu block that BlockLocalFx applies to locally
        // caused ones.
        applyingFx = true;
        try
        {
            switch (kind)
            {
                case 0: target.KnockedUp(v); break;
                case 1: target.OnGetStunned(v); break;
                case 2: target.OnGetSlowed(v); break;
                case 3: target.OnBurn(v); break;
            }
        }
        catch (System.Exception e) { Mod.Log.Warning("fx: " + e.Message); }
        finally { applyingFx = false; }
    }
    static bool applyingFx;
    /// <summary>True while in a session's menu, unless a relayed effect is being applied.</summary>
    public static bool BlockLocalFx() => Session.Active && !applyingFx && Sync.InMenu;

    public static void ForwardFx(VM proxy, byte kind, float value)
    {
        if (!byVm.TryGetValue(proxy.Pointer, out byte id)) return;
        // Effects on a guest who is in a menu are dropped on the host, before reaching either a
        // bot or the network.
        if (Session.Players.TryGetValue(id, out var bp) && bp.inMenu) return;
        if (Session.Players.TryGetValue(id, out var bb) && bb.bot) { Bots.Fx(id, kind, value); return; }
        var w = new W(Msg.PlayerFx, 0);
        w.b.Write(kind); w.b.Write(value);
        var bytes = w.Bytes();
        Net.Send(Session.PeerOf(id), reliable: true, bytes, bytes.Length);
        FxSent++;
    }

    /// <summary>Host-side, from Harmony patch on VM.TakeDamage when the target is a proxy:
    /// relay the damage to the real player, and let THEM apply it to their own vehicle.</summary>
    public static void ForwardHit(VM proxy, float dmg, int type, bool ignoreArmor)
    {
        if (!byVm.TryGetValue(proxy.Pointer, out byte id)) return;
        // no damage while they're in a menu
        if (Session.Players.TryGetValue(id, out var ap) && ap.inMenu) return;
        HitLog.NoteFor(id, dmg);
        if (Session.Players.TryGetValue(id, out var rp) && rp.bot) { Bots.Hurt(id, dmg); return; }
        var w = new W(Msg.PlayerHit, 0);
        w.b.Write(dmg); w.b.Write(type); w.b.Write(ignoreArmor);
        // The hit source is written last so ClientHit can treat it as optional and read it only
        // when bytes remain.
        w.S(HitLog.Source ?? "");
        var bytes = w.Bytes();
        Net.Send(Session.PeerOf(id), reliable: true, bytes, bytes.Length);
        HitsSent++;
    }

    /// <summary>Client side: apply a relayed hit to our own vehicle, tagged with the source the host reported.</summary>
    public static void ClientHit(R r)
    {
        float dmg = r.b.ReadSingle(); int type = r.b.ReadInt32(); bool ignoreArmor = r.b.ReadBoolean();
        var src = ""; try { if (r.b.BaseStream.Position < r.b.BaseStream.Length) src = r.b.ReadString(); } catch { }
        HitsRecv++;
        var vm = Il2Cpp.GM.gm != null ? Il2Cpp.GM.gm.vm : null;
        if (vm == null || vm.dead) return;
        // host says who - no guessing.
        var tok = HitLog.Push(src.Length > 0 ? src : "unknown (host didn't say)");
        try { vm.TakeDamage(dmg, type, ignoreArmor); }
        catch (System.Exception e) { Mod.Log.Warning("hit: " + e.Message); }
        finally { HitLog.Pop(tok); }
    }
}
