using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Il2Cpp;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace WanderNet
{
    // The local vehicle's look: its renderers are captured as root-space mesh/material references and sent to peers,
    // who rebuild every other player's vehicle as a ghost (see Ghosts.cs). A separate, lighter stream carries the
    // motion of moving parts and bones; changes under 2cm and 1.5deg are not re-sent.
    public static class Looks
    {
        public class Part
        {
            /// <summary>
            /// Set only for 2–32 bones matching the bindposes; otherwise null and the part moves as
            /// a single rigid pose.
            /// </summary>
            public Transform[] boneT; // full bone list: lets the peer build a real skinned renderer
            public Vector3[] bPos;
            public Vector3[] bScale;
            public Vector3[] bApos;
            public Quaternion[] bRot;
            public Quaternion[] bArot;
            public Transform t;        // the renderer's own transform
            public Transform bone;     // skinned: first bone transform
            public Matrix4x4 bind;     // skinned: its bindpose
            public bool skinned;
            public Vector3 apos; public Quaternion arot; public Renderer rend;
            public Mesh src;           // kept on the host only
            public Matrix4x4 mtx;
            public string mesh;
            public int verts;          // mesh.name alone is not identity
            /// <summary>
            /// Zero disables the peer's per-part size check.
            /// </summary>
            public float actual;       // real rendered size in root space; zero disables the peer's clamp
            public string[] mats;      // shared materials by name
            public Vector3 pos; public Quaternion rot; public Vector3 scale; // root-space placement
        }

        public static readonly Dictionary<byte, List<Part>> Remote = new Dictionary<byte, List<Part>>();
        public static readonly Dictionary<byte, Vector3> RemoteSize = new Dictionary<byte, Vector3>(); // exact root-space bounds
        private static readonly Dictionary<byte, int> remoteHash = new Dictionary<byte, int>();
        /// <summary>
        /// pendingHash of zero means no change is waiting to settle.
        /// </summary>
        private static int pendingHash, pendingN, lastHash;
        private static float checkT, forceT;

        public static void Forget(byte id)
        {
            builtHash.Remove(id); builtParts.Remove(id); pendingAt.Remove(id);
            Remote.Remove(id); remoteHash.Remove(id); anims.Remove(id);
        }

        private static Dictionary<string, Mesh> meshes, meshByName;
        private static Dictionary<string, Material> mats;
        public static int Sent, Built; // looks sent / ghosts built
        private static float cacheT;   // when the asset cache was last built
        private static Material fallbackMat;
        public static int LookChanges; // host-side: detected a changed build (for the sender's log)
        public static void Reset()
        {
            lastHash = 0; pendingHash = 0; sentParts = null;
            anims.Clear(); Remote.Clear(); remoteHash.Clear(); RemoteSize.Clear();
            builtHash.Clear(); builtParts.Clear(); pendingAt.Clear();
            meshes = null; meshByName = null; mats = null;
        }

        // The game creates per-instance material copies ("Tile (Instance)") — strip the suffix so
        // a peer's shared-materials array can actually match one
        public static string MatKey(string n)
        {
            if (string.IsNullOrEmpty(n)) return "";
            while (n.EndsWith(" (Instance)")) n = n.Substring(0, n.Length - " (Instance)".Length);
            return n;
        }

        public static void OnSceneLoaded() { sentParts = null; anims.Clear(); meshes = null; mats = null; cacheT = 0; fallbackMat = null; }

        private static void BuildCache()
        {
            meshes = new Dictionary<string, Mesh>(); mats = new Dictionary<string, Material>();
            foreach (var m in Resources.FindObjectsOfTypeAll<Mesh>())
            {
                if (m == null) continue;
                int v = 0; try { v = m.vertexCount; } catch { }
                // Meshes are keyed by name plus vertex count because the name alone is not unique.
                var k = m.name + "#" + v;
                if (!meshes.ContainsKey(k)) meshes[k] = m;
            }
            foreach (var mat in Resources.FindObjectsOfTypeAll<Material>())
            {
                if (mat == null) continue;
                var k = MatKey(mat.name);
                // The first match is kept unless a name without a closing parenthesis turns up,
                // which then wins over any instance copy.
                if (!mats.ContainsKey(k) || !mat.name.EndsWith(")")) mats[k] = mat; // bare names mark the source def
            }
            cacheT = Time.unscaledTime;
        }

        // A peer's vehicle can use any material. Never let a lookup miss leave a
        // renderer on this PC's default shader, where it can look perfectly black.
        private static Material Fallback()
        {
            if (fallbackMat) return fallbackMat;
            try
            {
                var local = Ghosts.LocalVisual();
                if (local != null) foreach (var r in local.GetComponentsInChildren<MeshRenderer>(false))
                {
                    if (r != null && r.sharedMaterial != null) { fallbackMat = r.sharedMaterial; break; }
                }
            }
            catch { }
            return fallbackMat;
        }

        // When the frame is the vehicle's skin holder, take the meshes from the vehicle itself.
        private static Transform SourceRoot(Transform frame)
        {
            try
            {
                var vs = GM.gm && GM.gm.vm ? GM.gm.vm.vs : null;
                if (vs != null && vs.skinHolder == frame) return vs.transform;
            }
            catch { }
            return frame;
        }

        private static List<Part> Capture(Transform root)
        {
            var parts = new List<Part>();
            var inv = root.worldToLocalMatrix;
            var src = SourceRoot(root);
            foreach (var r in src.GetComponentsInChildren<MeshRenderer>(false))
            {
                if (r == null || !r.enabled || Transient(r)) continue;
                var f = r.GetComponent<MeshFilter>();
                if (f == null || f.sharedMesh == null) continue;
                Add(parts, inv, r.transform, f.sharedMesh, r.sharedMaterials);
                parts[parts.Count - 1].rend = r; parts[parts.Count - 1].t = r.transform;
            }
            foreach (var r in src.GetComponentsInChildren<SkinnedMeshRenderer>(false))
            {
                if (r == null || !r.enabled || r.sharedMesh == null) continue;
                if (Transient(r)) continue;
                var mesh = r.sharedMesh;
                var tmtx = r.transform.localToWorldMatrix;
                Transform bone = null; Matrix4x4 bind = Matrix4x4.identity;
                try
                {
                    var bn = r.bones; var bp = mesh.bindposes;
                    if (bn != null && bn.Length > 0 && bn[0] != null && bp != null && bp.Length > 0)
                    {
                        bone = bn[0]; bind = bp[0];
                        // With a bone, the first bone's world matrix times its bindpose gives the
                        // mesh's effective placement; the renderer's own transform can be stale
                        // for skinned meshes.
                        tmtx = bone.localToWorldMatrix * bind;
                    }
                }
                catch { }
                AddM(parts, inv * tmtx, mesh, r.sharedMaterials);
                var lp = parts[parts.Count - 1];
                lp.rend = r; lp.t = r.transform; lp.bone = bone; lp.bind = bind; lp.skinned = true;
                try // full bone list so the peer can build a real skinned renderer
                {
                    var bns = r.bones;
                    int nbp = 0; try { nbp = mesh.bindposes.Length; } catch { }
                    // Bones are kept only when there are 2–32 of them and the count matches the
                    // bindposes, since the peer builds a skinned renderer only when those agree
                    // and rejects more than 32.
                    if (bns != null && bns.Length > 1 && bns.Length <= 32 && bns.Length == nbp)
                    {
                        lp.boneT = new Transform[bns.Length];
                        for (int i = 0; i < bns.Length; i++) lp.boneT[i] = bns[i];
                    }
                }
                catch { }
            }
            return parts;
        }

        // A look message built from any renderer tree under `root`, at most 300 parts.
        // `partTs` (optional) collects, per returned part in order, the live Transform it was read from —
        // null for skinned parts.
        public static byte[] LookFromTree(byte id, Transform root, out int count) { return LookFromTree(id, root, out count, null); }
        public static byte[] LookFromTree(byte id, Transform root, out int count, List<Transform> partTs)
        {
            // Only the stretch between a renderer and `root` decides whether it counts as active
            bool On(Transform t) { for (; t != null && t != root; t = t.parent) if (!t.gameObject.activeSelf) return false; return true; }
            bool Fx(Transform t) // decorative copies and effects, never a real part
            {
                for (int i = 0; i < 8 && t != null && t != root; i++, t = t.parent)
                    { var n = t.name; if (n.Contains("VFX") || n.Contains("Effect") || n.Contains("DamageFlash")
                        || n.Contains("DamageCopy") || n == "Feedback" || n.Contains("Particle")
                        || n.Contains("Indicator") || n.Contains("Preview") || n.Contains("Hologram")) return true; }
                return false;
            }
            var parts = new List<Part>();
            var inv = root.worldToLocalMatrix;
            foreach (var r in root.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (r == null || !r.enabled || !On(r.transform) || Fx(r.transform)) continue;
                var f = r.GetComponent<MeshFilter>();
                if (f == null || f.sharedMesh == null) continue;
                Add(parts, inv, r.transform, f.sharedMesh, r.sharedMaterials);
                partTs?.Add(r.transform);
            }
            foreach (var r in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (r == null || !r.enabled || r.sharedMesh == null || !On(r.transform) || Fx(r.transform)) continue;
                var mesh = r.sharedMesh; var m = r.transform.localToWorldMatrix;
                try
                {
                    var bn = r.bones; var bp = mesh.bindposes;
                    if (bn != null && bn.Length > 0 && bn[0] != null && bp != null && bp.Length > 0) m = bn[0].localToWorldMatrix * bp[0];
                }
                catch { }
                AddM(parts, inv * m, mesh, r.sharedMaterials);
                partTs?.Add(null); // skinned: no live transform
            }
            // The wire count is a ushort but the list is capped at 300; partTs is trimmed to the
            // same length so indices keep matching.
            if (parts.Count > 300) parts.RemoveRange(300, parts.Count - 300);
            if (partTs != null && partTs.Count > 300) partTs.RemoveRange(300, partTs.Count - 300);
            bool has = false; Bounds actual = new Bounds();
            foreach (var p in parts)
            {
                // Mesh bounds pushed through the part's root-space placement
                var w = RootBounds(p.src, Matrix4x4.TRS(p.pos, p.rot, p.scale));
                if (!has) { actual = w; has = true; }
                else actual.Encapsulate(w);
            }
            var msg = new W(Msg.Look, id);
            msg.V3(has ? actual.size : Vector3.zero);
            msg.b.Write((ushort)parts.Count);
            foreach (var p in parts)
            {
                // Actual size is written as zero here, so the receiver skips its per-part clamp
                // for these parts.
                msg.S(p.mesh); msg.b.Write(p.verts); msg.b.Write(0f);
                msg.b.Write((byte)p.mats.Length);
                foreach (var m in p.mats) msg.S(m);
                msg.V3(p.pos); msg.b.Write(p.rot.x); msg.b.Write(p.rot.y); msg.b.Write(p.rot.z); msg.b.Write(p.rot.w);
                msg.V3(p.scale);
                // Tree captures always send parts rigid, so the bone count is zero.
                msg.b.Write((byte)0); // no bones
            }
            count = parts.Count;
            return msg.Bytes();
        }

        // Diff a detected change against what was last sent — logged once, so the host log shows
        // exactly which parts came or went when a vehicle loses or gains bits unexpectedly
        private static void LogDiff(List<Part> a, List<Part> b)
        {
            LookChanges++;
            var inA = new List<string>();
            foreach (var p in a) inA.Add(p.mesh);
            var added = new List<string>();
            foreach (var p in b)
            {
                if (!inA.Remove(p.mesh))
                {
                    // Where in the tree the added part sits
                    var where = p.mesh;
                    try { var t = p.t; if (t != null) where += "@" + t.name + (t.parent != null ? "<" + t.parent.name + (t.parent.parent != null ? "<" + t.parent.parent.name : "") : ""); }
                    catch { }
                    added.Add(where);
                }
            }
            string Short(List<string> l) { return l.Count == 0 ? "-" : string.Join(",", l.GetRange(0, Math.Min(6, l.Count))) + (l.Count > 6 ? $" +{l.Count - 6}" : ""); }
            Mod.Log.Msg($"My castle look changed ({a.Count} -> {b.Count} parts) added: {Short(added)} removed: {Short(inA)}");
        }

        // Damage flashes, VFX and feedback overlays exist only briefly and must not be captured
        private static bool Transient(Renderer r)
        {
            var t = r.transform;
            for (int i = 0; i < 6 && t != null; i++, t = t.parent)
            {
                var n = t.name;
                if (n.Contains("DamageCopy") || n.Contains("DamageFlash") || n.Contains("VFX") || n == "Feedback")
                    return true;
            }
            return false;
        }

        private static void Add(List<Part> parts, Matrix4x4 inv, Transform t, Mesh mesh, Il2CppReferenceArray<Material> ms)
        {
            AddM(parts, inv * t.localToWorldMatrix, mesh, ms);
        }
        private static void AddM(List<Part> parts, Matrix4x4 m, Mesh mesh, Il2CppReferenceArray<Material> ms)
        {
            var mats = new string[ms != null ? ms.Length : 0];
            for (int i = 0; i < mats.Length; i++) mats[i] = ms[i] != null ? MatKey(ms[i].name) : "";
            int vc = 0;
            try { vc = mesh.vertexCount; } catch { }
            parts.Add(new Part { src = mesh, mtx = m, mesh = mesh.name, verts = vc, mats = mats, pos = m.GetColumn(3), rot = m.rotation, scale = m.lossyScale });
        }

        // exact bounds of a mesh pushed through an arbitrary matrix
        private static Bounds RootBounds(Mesh mesh, Matrix4x4 m)
        {
            var bb = mesh.bounds; var c0 = bb.center; var e = bb.extents;
            Bounds acc = new Bounds(m.MultiplyPoint3x4(c0), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                acc.Encapsulate(m.MultiplyPoint3x4(c0 + corner));
            }
            return acc;
        }
        // live version for renderers: the renderer's world bounds brought into root space
        private static Bounds ActualRootBounds(Renderer r, Matrix4x4 inv)
        {
            var wb = r.bounds; var center = wb.center; var e = wb.extents;
            Bounds acc = new Bounds(inv.MultiplyPoint3x4(center), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                var c = new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                acc.Encapsulate(inv.MultiplyPoint3x4(center + c));
            }
            return acc;
        }

        // Root-space size of the live renderers of the captured parts
        public static Vector3 SizeOf(List<Part> parts, Transform root)
        {
            var inv = root.worldToLocalMatrix;
            bool any = false; Bounds acc = default;
            foreach (var p in parts)
            {
                if (p.rend == null) continue;
                var w = ActualRootBounds(p.rend, inv);
                if (!any) { acc = w; any = true; }
                else acc.Encapsulate(w);
            }
            return any ? acc.size : Vector3.zero;
        }

        // Diagnostic: compares each part's live bounds with the bounds rebuilt from the captured data
        // and reports the parts that disagree.
        public static string SelfTest(Transform root)
        {
            var parts = Capture(root);
            var inv = root.worldToLocalMatrix;
            int mismatch = 0, total = 0;
            var shown = new StringBuilder();
            foreach (var p in parts)
            {
                if (p.rend == null || p.src == null) continue;
                total++;
                var live = ActualRootBounds(p.rend, inv).size;
                var rec = RootBounds(p.src, Matrix4x4.TRS(p.pos, p.rot, p.scale)).size;
                float l = Mathf.Max(live.x, live.y, live.z), rv = Mathf.Max(rec.x, rec.y, rec.z);
                if (l < 0.05f) continue;
                float ratio = rv / l;
                if (ratio > 1.6f || ratio < 0.6f) { mismatch++; if (mismatch <= 6) shown.Append($" [{p.mesh} {(p.rend.TryCast<SkinnedMeshRenderer>() != null ? "skinned" : "static")} x{ratio:F1}]"); }
            }
            return $"parts={total} mismatched={mismatch} vehicleSize={SizeOf(parts, root)}{shown}";
        }

        public static int Hash(List<Part> parts)
        {
            var names = new List<string>(parts.Count);
            foreach (var p in parts) names.Add(p.mesh + "#" + p.verts);
            names.Sort(StringComparer.Ordinal);
            int h = names.Count;
            // Names are sorted first, so the hash ignores renderer order; seeding with the count
            // keeps sets of different sizes apart even when they share names.
            foreach (var n in names) unchecked { h = h * 31 + Fnv(n); }
            return h;
        }
        private static int Fnv(string s)
        {
            unchecked
            {
                // FNV-1a over the string's UTF-16 chars; unchecked so the multiply wraps instead
                // of throwing in a checked build.
                uint h = 2166136261u;
                foreach (var c in s) { h ^= c; h *= 16777619; }
                return (int)h;
            }
        }

        public static void Tick()
        {
            if (!Session.Active || Sync.Scene != "MAIN SCENE" || Time.unscaledTime < checkT) return;
            checkT = Time.unscaledTime + 2f;
            if (Sync.InMenu) { pendingHash = 0; return; } // disassembly rebuilds the vehicle — don't treat the half-built one as the base
            // The upgrade pad swaps parts out mid-job: capture only finished frames
            try { var vs = GM.gm && GM.gm.vm ? GM.gm.vm.vs : null; if (vs != null && vs.vehicleUpgradeAnimationActive) { pendingHash = 0; return; } } catch { }
            if (Down.MyDown || Revive.Bleeding) { pendingHash = 0; return; } // a half-collapsed capture would strew debris
            var root = Ghosts.LocalVisual();
            if (root == null) return;
            List<Part> cur;
            try { cur = Capture(root); }
            catch (Exception e) { Mod.Log.Warning("look capture: " + e.Message); return; }

            int h = Hash(cur);
            if (h != lastHash)
            {
                // A new hash must be seen on three consecutive 2s checks before it is sent, so
                // transient mid-change builds are never broadcast.
                if (h != pendingHash) { pendingHash = h; pendingN = 1; return; } // settle: need 3 stable reads
                if (++pendingN < 3) return;
            }
            else pendingHash = 0;   // back to the sent look: a later change settles from scratch
            // An unchanged look is still re-sent every 20s over the reliable channel.
            if (h == lastHash && Time.unscaledTime < forceT) return; // periodic full resync catches any lost message

            pendingHash = 0;
            // lastHash of zero means nothing was sent yet, so the first capture is not logged as a
            // change.
            if (lastHash != 0 && h != lastHash && sentParts != null) LogDiff(sentParts, cur);
            lastHash = h; forceT = Time.unscaledTime + 20f;
            var w = new W(Msg.Look, Session.MyId);
            w.V3(SizeOf(cur, root));
            w.b.Write((ushort)cur.Count);
            foreach (var p in cur)
            {
                // The part's real rendered size, so the peer can reject a mesh that would come out far bigger
                float actual = 0f;
                // Zero when the renderer is gone or its bounds fail, which turns off the peer's
                // per-part size check.
                try { if (p.rend != null) { var b = ActualRootBounds(p.rend, root.worldToLocalMatrix).size; actual = Mathf.Max(b.x, b.y, b.z); } } catch { }
                w.S(p.mesh); w.b.Write(p.verts); w.b.Write(actual);
                w.b.Write((byte)p.mats.Length);
                foreach (var m in p.mats) w.S(m);
                w.V3(p.pos); w.b.Write(p.rot.x); w.b.Write(p.rot.y); w.b.Write(p.rot.z); w.b.Write(p.rot.w);
                w.V3(p.scale);
                int nb = p.boneT != null ? p.boneT.Length : 0;
                w.b.Write((byte)nb);
                if (nb > 0)
                {
                    // Bone poses are sent relative to the visual root, and the same values seed
                    // bApos/bArot so the motion stream only sends later movement.
                    var inv = root.worldToLocalMatrix;
                    p.bApos = new Vector3[nb]; p.bArot = new Quaternion[nb];
                    for (int i = 0; i < nb; i++)
                    {
                        var m = p.boneT[i] != null ? inv * p.boneT[i].localToWorldMatrix : Matrix4x4.identity;
                        var ap = (Vector3)m.GetColumn(3); var ar = m.rotation; var bs = m.lossyScale;
                        w.V3(ap); w.b.Write(ar.x); w.b.Write(ar.y); w.b.Write(ar.z); w.b.Write(ar.w); w.V3(bs);
                        p.bApos[i] = ap; p.bArot[i] = ar;
                    }
                }
            }
            Session.ToAll(w.Bytes(), reliable: true);
            Sent++;
            sentParts = cur; sentRoot = root; sentHash = h;
            // The motion stream measures movement from the poses just sent.
            foreach (var p in cur) { p.apos = p.pos; p.arot = p.rot; }
        }

        // Motion stream (no geometry): every part's transform re-read from the host's own renderers,
        // relative to the vehicle's visual root; re-sent only when enough has moved to matter.
        private static float animT;
        private static int sentHash;
        public static int AnimSent, AnimRecv, AnimBadHash, AnimNoGhost;
        private static List<Part> sentParts;
        private static Transform sentRoot; // the visual root the motion offsets are measured from — NOT transform.root

        public static void AnimTick()
        {
            if (!Session.Active || Sync.Scene != "MAIN SCENE" || sentParts == null || sentRoot == null || Time.unscaledTime < animT) return;
            animT = Time.unscaledTime + Mathf.Max(0.1f, Rates.MyInterval);
            // A collected visual root stops the stream until the next look is sent.
            if (sentRoot.WasCollected) { sentParts = null; return; } // one tick, not a per-tick exception
            var inv = sentRoot.worldToLocalMatrix;
            var w = new W(Msg.LookAnim, Session.MyId);
            w.b.Write(sentHash);
            var ms = new MemoryStream(1024);
            var bw = new BinaryWriter(ms);
            int n = 0;
            // The 900-byte stop keeps one datagram small; parts past it are not sent this tick and
            // keep their old apos, so they are picked up on a later tick once they are still above
            // the threshold.
            for (int i = 0; i < sentParts.Count && ms.Length < 900; i++)
            {
                var p = sentParts[i];
                // Parts with a full bone list carry their motion in the per-bone records below,
                // not as a whole-part pose.
                if (p.boneT != null) continue;
                Matrix4x4 m;
                try
                {
                    if (p.t == null || p.t.WasCollected) continue;
                    // Skinned parts follow their first bone times its bindpose, the same placement
                    // used when they were captured.
                    m = p.skinned && p.bone != null && !p.bone.WasCollected ? inv * p.bone.localToWorldMatrix * p.bind : inv * p.t.localToWorldMatrix;
                }
                catch { continue; }
                var pos = (Vector3)m.GetColumn(3); var rot = m.rotation;
                // 0.0004 is 2cm squared; a part moving less than 2cm and turning less than 1.5
                // degrees is left out.
                if ((pos - p.apos).sqrMagnitude < 0.0004f && Quaternion.Angle(rot, p.arot) < 1.5f) continue;
                // The reference pose only advances when a record is written, so slow drift still
                // accumulates until it crosses the threshold.
                p.apos = pos; p.arot = rot; n++;
                bw.Write((ushort)i);
                // Q stores centimetres in a short, so positions beyond about ±327.67m from the
                // root clamp; HandleAnim divides by 100 to undo it.
                bw.Write(Q(pos.x)); bw.Write(Q(pos.y)); bw.Write(Q(pos.z));
                // Each rotation component is in [-1,1] and scaled to ±32767; the receiver
                // renormalises because rounding leaves the quaternion slightly off unit length.
                bw.Write((short)(rot.x * 32767)); bw.Write((short)(rot.y * 32767)); bw.Write((short)(rot.z * 32767)); bw.Write((short)(rot.w * 32767));
            }
            // Bones come after every part index (ghost bones are laid out after the parts), each bone as its own record
            int boneBase = sentParts.Count;
            foreach (var p in sentParts)
            {
                if (p.boneT == null) continue;
                for (int i = 0; i < p.boneT.Length && ms.Length < 900; i++)
                {
                    var t = p.boneT[i];
                    if (t == null || t.WasCollected) continue;
                    var m = inv * t.localToWorldMatrix;
                    var pos = (Vector3)m.GetColumn(3); var rot = m.rotation;
                    if ((pos - p.bApos[i]).sqrMagnitude < 0.0004f && Quaternion.Angle(rot, p.bArot[i]) < 1.5f) continue;
                    p.bApos[i] = pos; p.bArot[i] = rot; n++;
                    bw.Write((ushort)(boneBase + i));
                    bw.Write(Q(pos.x)); bw.Write(Q(pos.y)); bw.Write(Q(pos.z));
                    bw.Write((short)(rot.x * 32767)); bw.Write((short)(rot.y * 32767)); bw.Write((short)(rot.z * 32767)); bw.Write((short)(rot.w * 32767));
                }
                boneBase += p.boneT.Length;
            }
            if (n == 0) return;
            bw.Flush();
            w.b.Write((ushort)n); w.b.Write(ms.ToArray());
            Session.ToAll(w.Bytes(), reliable: false);
            AnimSent++;
        }

        public static void HandleAnim(byte from, R r, byte[] raw)
        {
            if (Session.IsHost) Session.Broadcast(raw, reliable: false, exceptId: from, inRunOnly: true);
            if (from == Session.MyId) return;
            if (DownBeacon.IsDownNow(from)) return;
            int h = r.b.ReadInt32();
            // A motion stream for a different look would index the wrong parts, so it is dropped
            // until the matching look has arrived.
            if (!remoteHash.TryGetValue(from, out int cur) || cur != h) { AnimBadHash++; return; }
            if (!anims.TryGetValue(from, out var a) || a.parts == null) { AnimNoGhost++; return; }
            AnimRecv++;
            // The sender's spacing is learned from the arrivals, so each interpolation spans about one send
            float now = Time.unscaledTime;
            // Smoothed with factor 0.2 and clamped to 0.05–0.4s: e.g. dur 0.12 and a 0.2s gap give
            // 0.12+0.2*(0.2-0.12)=0.136.
            if (a.lastT > 0f) a.dur = Mathf.Lerp(a.dur, Mathf.Clamp(now - a.lastT, 0.05f, 0.4f), 0.2f);
            a.lastT = now;
            int n = r.b.ReadUInt16();
            for (int i = 0; i < n; i++)
            {
                // The record is read in full before the bounds check so the stream stays aligned
                // even when an index is out of range.
                int idx = r.b.ReadUInt16();
                var pos = new Vector3(r.b.ReadInt16() / 100f, r.b.ReadInt16() / 100f, r.b.ReadInt16() / 100f);
                var rot = new Quaternion(r.b.ReadInt16() / 32767f, r.b.ReadInt16() / 32767f, r.b.ReadInt16() / 32767f, r.b.ReadInt16() / 32767f);
                if (idx >= a.parts.Length) continue;
                var t = a.parts[idx]; if (t == null) continue;
                // Interpolation restarts from the transform's current pose, not the previous
                // target, so a late packet never snaps the part.
                a.fromP[idx] = t.localPosition; a.fromR[idx] = t.localRotation;
                a.toP[idx] = pos; a.toR[idx] = Normalize(rot);
                a.t0[idx] = now;
            }
        }
        private static short Q(float v) { return (short)Mathf.Clamp(Mathf.RoundToInt(v * 100f), short.MinValue, short.MaxValue); }
        private static Quaternion Normalize(Quaternion q)
        {
            float m = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return m < 0.0001f ? Quaternion.identity : new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
        }

        // Per-frame interpolation between the last two received poses. Runs every Update for every ghost part, so it
        // skips idle poses before doing any math. dur is the measured send interval.
        public static void AnimFrame()
        {
            if (anims.Count == 0) return;
            var now = Time.unscaledTime;
            foreach (var a in anims.Values)
            {
                if (a.parts == null) continue;
                for (int i = 0; i < a.parts.Length; i++)
                {
                    // t0 of zero marks an idle slot; a finished interpolation resets it so idle
                    // parts cost one comparison per frame.
                    if (a.t0[i] <= 0f) continue;
                    var t = a.parts[i];
                    if (t == null) continue;
                    float k = Mathf.Clamp01((now - a.t0[i]) / a.dur);
                    t.localPosition = Vector3.Lerp(a.fromP[i], a.toP[i], k);
                    t.localRotation = Quaternion.Slerp(a.fromR[i], a.toR[i], k);
                    if (k >= 1f) a.t0[i] = 0f;
                }
            }
        }

        private class Anim
        {
            public Transform[] parts;
            public Vector3[] fromP, toP;
            public Quaternion[] fromR, toR;
            public float[] t0;
            public float lastT, dur = 0.12f; // measured send cadence — 0.12s holds until two LookAnim arrive
        }

        private static readonly Dictionary<byte, Anim> anims = new Dictionary<byte, Anim>();
        private static readonly Dictionary<byte, int> builtHash = new Dictionary<byte, int>();
        private static readonly Dictionary<byte, List<Part>> builtParts = new Dictionary<byte, List<Part>>();
        private static readonly Dictionary<byte, float> pendingAt = new Dictionary<byte, float>();
        public static int Rebuilds, RebuildsSkipped, SkinnedBuilt;
        private static int recvLogs;
        private static readonly List<byte> due = new List<byte>();

        // Stores a peer's look. A changed look replaces a standing ghost only after a grace period (RecvTick);
        // without a ghost it applies right away
        public static void Handle(byte from, R r, byte[] raw)
        {
            if (Session.IsHost) Session.Broadcast(raw, reliable: true, exceptId: from, inRunOnly: false);
            if (from == Session.MyId) return;
            var size = r.V3();
            int count = r.b.ReadUInt16();
            var parts = new List<Part>(count);
            for (int i = 0; i < count; i++)
            {
                var p = new Part { mesh = r.b.ReadString() };
                p.verts = r.b.ReadInt32(); p.actual = r.b.ReadSingle();
                int nm = r.b.ReadByte(); p.mats = new string[nm];
                for (int j = 0; j < nm; j++) p.mats[j] = r.b.ReadString();
                p.pos = r.V3(); p.rot = new Quaternion(r.b.ReadSingle(), r.b.ReadSingle(), r.b.ReadSingle(), r.b.ReadSingle());
                p.scale = r.V3();
                int nb = r.b.ReadByte();
                if (nb > 0)
                {
                    // Capture sends at most 32 bones per part; a longer list is read past and the part is built rigid
                    bool keep = nb <= 32;
                    if (keep) { p.bPos = new Vector3[nb]; p.bRot = new Quaternion[nb]; p.bScale = new Vector3[nb]; }
                    for (int j = 0; j < nb; j++)
                    {
                        var bp = r.V3(); var br = new Quaternion(r.b.ReadSingle(), r.b.ReadSingle(), r.b.ReadSingle(), r.b.ReadSingle()); var bsc = r.V3();
                        if (keep) { p.bPos[j] = bp; p.bRot[j] = br; p.bScale[j] = bsc; }
                    }
                }
                parts.Add(p);
            }
            int nh = Hash(parts);
            // Same content = nothing to rebuild: the held ghost is already right
            bool diff = !remoteHash.TryGetValue(from, out var prevH) || prevH != nh;
            Remote[from] = parts;
            remoteHash[from] = nh;
            RemoteSize[from] = size;
            Ghosts.Retry(from);
            if (!diff) { pendingAt.Remove(from); return; }
            // With no built ghost there is nothing to protect, so the old ghost (if any) is
            // destroyed and the next build uses the new parts at once.
            if (!builtHash.ContainsKey(from) || !Session.Players.TryGetValue(from, out var rp) || rp.ghost == null)
            {
                // No current ghost to protect — the stored set applies on the next build, no grace
                pendingAt.Remove(from);
                if (Session.Players.TryGetValue(from, out var player)) Ghosts.Destroy(player);
                return;
            }
            // The first change starts a 4s grace; later changes in that window do not push it
            // back, and RecvTick builds whatever is newest.
            if (!pendingAt.ContainsKey(from)) pendingAt[from] = Time.unscaledTime + 4f;
        }

        // Hash of the look last received from a peer
        public static bool HashOf(byte id, out int h) { return remoteHash.TryGetValue(id, out h); }

        // The ghost transform for a part or bone index of a peer's look, or null
        public static Transform GhostPart(byte id, int i)
        {
            if (!anims.TryGetValue(id, out var a) || a.parts == null || i >= a.parts.Length) return null;
            return a.parts[i];
        }

        // Applies pending look changes once their grace period is over
        public static void RecvTick()
        {
            if (pendingAt.Count == 0) return;
            float now = Time.unscaledTime;
            due.Clear();
            foreach (var kv in pendingAt) if (now >= kv.Value) due.Add(kv.Key);
            foreach (var id in due)
            {
                pendingAt.Remove(id);
                if (!remoteHash.TryGetValue(id, out int h) || !Session.Players.TryGetValue(id, out var p)) continue;
                // A look that changed and changed back within the grace period matches the built
                // one and needs no rebuild.
                if (builtHash.TryGetValue(id, out int bh) && bh == h) { RebuildsSkipped++; continue; } // already built this content — no rebuild, no diff log
                Rebuilds++;
                if (builtParts.TryGetValue(id, out var oldParts) && Remote.TryGetValue(id, out var newParts)) RecvDiff(id, oldParts, newParts);
                Ghosts.Destroy(p);
            }
        }

        // Which parts changed when a peer's look is rebuilt — the receiver-side twin of
        // the host's own log, capped at 60 logs
        private static void RecvDiff(byte id, List<Part> olds, List<Part> news)
        {
            if (++recvLogs > 60) return;
            var inOld = new List<string>();
            foreach (var p in olds) inOld.Add(p.mesh + "#" + p.verts);
            var added = new List<string>();
            foreach (var p in news) { var key = p.mesh + "#" + p.verts; if (!inOld.Remove(key)) added.Add(key); }
            string Short(List<string> l) { return l.Count == 0 ? "-" : string.Join(",", l.GetRange(0, Math.Min(6, l.Count))) + (l.Count > 6 ? $" +{l.Count - 6}" : ""); }
            Mod.Log.Msg($"Rebuilding {Session.NameOf(id)}'s vehicle ({olds.Count} -> {news.Count} parts) added: {Short(added)} removed: {Short(inOld)}");
        }

        public static GameObject Build(byte id)
        {
            if (!Remote.TryGetValue(id, out var parts) || parts.Count == 0) return null;
            // Recorded before the mesh lookups, so a partly failed build still counts as this
            // content and is not rebuilt again.
            if (remoteHash.TryGetValue(id, out int h)) { builtHash[id] = h; builtParts[id] = parts; } // these exact parts are being built
            if (meshes == null) BuildCache();
            bool anyMissing = false; foreach (var p in parts) if (!meshes.TryGetValue(p.mesh + "#" + p.verts, out var fm) || fm == null) { anyMissing = true; break; }
            // A miss only rescans the assets after 10s since the last scan, so one unknown mesh
            // cannot trigger a full scan on every build.
            if (anyMissing && Time.unscaledTime - cacheT > 10f) BuildCache(); // never cache a failed lookup forever — assets load after the main scene
            var root = new GameObject("WN_Ghost_" + id);

            // The transform array holds one slot per part followed by every received bone,
            // matching the sender's motion indices.
            int total = parts.Count; foreach (var p in parts) if (p.bPos != null) total += p.bPos.Length;
            var pt = new Transform[total];
            int slot = -1, built = 0, missing = 0, oversized = 0, defaultedMats = 0;
            int flatCur = parts.Count;
            RemoteSize.TryGetValue(id, out var wantSize);
            // The sender's whole vehicle size with headroom: no single part may be larger; unknown meshes are skipped
            float sizeCap = Mathf.Max(wantSize.x, wantSize.y, wantSize.z) * 1.25f + 0.5f;
            foreach (var p in parts)
            {
                slot++;
                int c0 = flatCur;
                // flatCur advances for every part with bones, even when it is skipped or built
                // rigid, so bone slots stay in line with the sender.
                if (p.bPos != null) flatCur += p.bPos.Length;
                Mesh m;
                if (!meshes.TryGetValue(p.mesh + "#" + p.verts, out m) || m == null) { missing++; continue; }
                // Skinned parts: a real SkinnedMeshRenderer driven by a matching bone array; a rigid copy when the bones don't fit
                if (p.bPos != null)
                {
                    try
                    {
                        int nbp = 0; try { nbp = m.bindposes.Length; } catch { }
                        // A skinned renderer is built only when the bone count matches the mesh's
                        // bindposes; otherwise the part falls through to a rigid copy.
                        if (nbp == p.bPos.Length)
                        {
                            var skinned = new GameObject(p.mesh); skinned.transform.SetParent(root.transform, false);
                            var boneA = new Il2CppReferenceArray<Transform>(p.bPos.Length);
                            for (int i = 0; i < p.bPos.Length; i++)
                            {
                                var bt = new GameObject("bone" + i).transform;
                                // Bones are placed directly under the ghost root because their
                                // received poses are root-space.
                                bt.SetParent(root.transform, false);
                                bt.localPosition = p.bPos[i]; bt.localRotation = p.bRot[i]; bt.localScale = p.bScale[i];
                                boneA[i] = bt; pt[c0 + i] = bt;
                            }
                            var smr = skinned.AddComponent<SkinnedMeshRenderer>();
                            smr.sharedMesh = m; smr.bones = boneA; smr.rootBone = boneA[0];
                            smr.updateWhenOffscreen = true;
                            var skinMats = new Il2CppReferenceArray<Material>(p.mats.Length);
                            for (int i = 0; i < p.mats.Length; i++) { Material mtl = null; if (!mats.TryGetValue(MatKey(p.mats[i]), out mtl) || mtl == null) { mtl = Fallback(); defaultedMats++; } skinMats[i] = mtl; }
                            smr.sharedMaterials = skinMats;
                            pt[slot] = skinned.transform;
                            built++; SkinnedBuilt++;
                            continue;
                        }
                    }
                    catch (Exception e) { Mod.Log.Warning("skinned part: " + e.Message); }
                }
                // Geometry cap: the mesh as placed must not come out much bigger than the sender rendered it
                var wb = RootBounds(m, Matrix4x4.TRS(p.pos, p.rot, p.scale));
                float actual = Mathf.Max(wb.size.x, wb.size.y, wb.size.z);
                // A part is dropped if it would render more than 1.6 times plus 0.3m its sender
                // size, or bigger than the whole-vehicle cap; e.g. a part sent as 1m may come out
                // at most 1.9m.
                if (p.actual > 0.05f && actual > p.actual * 1.6f + 0.3f || wantSize != Vector3.zero && actual > sizeCap) { oversized++; continue; }
                var go = new GameObject(p.mesh); go.transform.SetParent(root.transform, false);
                go.transform.localPosition = p.pos; go.transform.localRotation = p.rot; go.transform.localScale = p.scale;
                go.AddComponent<MeshFilter>().sharedMesh = m;
                var rend = go.AddComponent<MeshRenderer>();
                var partMats = new Il2CppReferenceArray<Material>(p.mats.Length);
                for (int i = 0; i < p.mats.Length; i++) { Material mtl = null; if (!mats.TryGetValue(MatKey(p.mats[i]), out mtl) || mtl == null) { mtl = Fallback(); defaultedMats++; } partMats[i] = mtl; }
                rend.sharedMaterials = partMats;
                pt[slot] = go.transform; built++;
            }
            // With no part built the empty root is destroyed and null is returned, leaving no
            // ghost.
            if (built == 0) { UnityEngine.Object.Destroy(root); return null; }

            // A new build replaces the motion state, so old interpolations never drive the new
            // transforms.
            anims[id] = new Anim { parts = pt, fromP = new Vector3[total], toP = new Vector3[total], fromR = new Quaternion[total], toR = new Quaternion[total], t0 = new float[total] };
            Built++;
            if (Built <= 5 || missing + oversized + defaultedMats > 0)
                Session.L($"Built {Session.NameOf(id)}'s vehicle: {built}/{parts.Count} parts"
                    + (missing + oversized > 0 ? $" (skipped {missing} unknown, {oversized} oversized)" : "")
                    + (defaultedMats > 0 ? $", {defaultedMats} materials substituted" : ""));
            return root;
        }
    }
}
