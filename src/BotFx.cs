/*
 * Draws bot shots as short-lived glowing cubes that fly in an arc from shooter to target. Shot
 * draws locally and broadcasts the bot id with both endpoints; Handle reads a received shot and
 * draws it with the sender's id. Draw reuses a hidden bolt from a shared pool or creates one,
 * tints it and starts its timer. Tick moves each active bolt along its arc and hides it when
 * finished or outside the main scene. One material is copied once and shared by every bolt.
 */
using System;
using System.Collections.Generic;
using Il2CppDitzelGames.FastIK;
using Il2Cpp;
using MelonLoader;
using UnityEngine;
using UnityEngine.AI;
using Unity.AI.Navigation;

namespace WanderNet
{
    // Visuals for the shots bots fire: a small glowing bolt flies in an arc from the shooter to the
    // target, drawn locally and broadcast to the other players.
    public static class BotFx
    {
        /// <summary>
        /// Counts every bolt shown, whether reused from the pool or newly made.
        /// </summary>
        public static int Drawn;
        static Material boltMat;
        /// <summary>
        /// Earliest unscaled time at which a failed material search may run again.
        /// </summary>
        static float matLookT;

        public static void Shot(byte bot, Vector3 from, Vector3 to)
        {
            Draw(bot, from, to);
            var w = new W(Msg.BotShot, bot); w.V3(from); w.V3(to);
            Session.Broadcast(w.Bytes(), false, 255, true);
        }

        public static void Handle(byte from, R r)
        {
            var a = r.V3();
            var b = r.V3();
            RemotePlayer rp;
            if (Session.Players.TryGetValue(from, out rp) && rp.ghost != null)
                a = rp.ghost.transform.position;       // the shooter's own position is a stale snapshot
            Draw(from, a, b);
        }

        // Copied from a material the game already uses on the shooter's body or the model table.
        static Material FindMat(byte bot)
        {
            // Once found, the copy is cached for good; after a failed search, calls return null
            // for the next 3 seconds instead of searching on every shot.
            if (boltMat != null)
                return boltMat;
            if (Time.unscaledTime < matLookT)
                return null;
            matLookT = Time.unscaledTime + 3f;
            try
            {
                GameObject src = null;
                RemotePlayer rp;
                if (Session.Players.TryGetValue(bot, out rp) && rp.ghost != null)
                    src = rp.ghost;
                // Used only when the bot has no ghost to borrow from.
                if (src == null && GM.gm != null && GM.gm.vm != null)
                    src = GM.gm.vm.gameObject;
                if (src != null)
                    foreach (var mr in src.GetComponentsInChildren<MeshRenderer>(true))
                    {
                        var m = mr.sharedMaterial;
                        if (m != null && m.shader != null)
                        {
                            // The first renderer whose material has a shader supplies the copy;
                            // the search stops there.
                            boltMat = new Material(m);
                            break;
                        }
                    }
            }
            catch { }
            return boltMat;
        }

        static void Draw(byte bot, Vector3 from, Vector3 to)
        {
            if (Sync.Scene != "MAIN SCENE")
                return;
            var mat = FindMat(bot);
            // Without a material the shot is not drawn at all.
            if (mat == null)
                return;

            Bolt bolt = null;
            // The first hidden bolt is reused rather than making a new object.
            foreach (var b in bolts)
                if (b.go != null && !b.go.activeSelf)
                {
                    bolt = b;
                    break;
                }
            if (bolt == null)
            {
                // The pool is capped at 80; when all are in flight, the shot is dropped.
                if (bolts.Count >= 80)
                    return;
                var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
                go.name = "WN_BotShot";
                UnityEngine.Object.DontDestroyOnLoad(go);
                try
                {
                    // Removing the collider keeps the bolt out of physics collisions and queries.
                    var col = go.GetComponent<Collider>();
                    if (col != null)
                        UnityEngine.Object.Destroy(col);
                }
                catch { }
                var mr = go.GetComponent<MeshRenderer>();
                mr.sharedMaterial = mat;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
                // Long along z, so the LookRotation in Tick lines the long side up with the
                // direction of travel.
                go.transform.localScale = new Vector3(0.6f, 0.6f, 2.6f);
                bolt = new Bolt { go = go };
                bolts.Add(bolt);
            }

            // The player's colour is blended 35% toward white, and the emission is set to twice
            // that.
            var c = Color.Lerp(Session.ColorOf(bot), Color.white, 0.35f);
            try
            {
                var mr = bolt.go.GetComponent<MeshRenderer>();
                // A property block gives each pooled bolt its own colour while all of them share
                // one material; both colour names are set to cover shaders that use either one.
                mr.GetPropertyBlock(mpb);
                mpb.SetColor("_BaseColor", c);
                mpb.SetColor("_Color", c);
                mpb.SetColor("_EmissionColor", c * 2f);
                mr.SetPropertyBlock(mpb);
            }
            catch { }

            bolt.a = from + Vector3.up * 4f;
            bolt.b = to + Vector3.up * 1.5f;
            float dist = Vector3.Distance(bolt.a, bolt.b);
            // Flight speed is 70 units per second, clamped to 0.12–0.5 s: 14 units takes 0.2 s, 5
            // units takes 0.12 s and 100 units takes 0.5 s.
            bolt.dur = Mathf.Clamp(dist / 70f, 0.12f, 0.5f);
            bolt.t0 = Time.unscaledTime;
            bolt.go.transform.position = bolt.a;
            bolt.go.SetActive(true);
            Drawn++;
        }

        public static void Tick()
        {
            float now = Time.unscaledTime;
            bool inGame = Sync.Scene == "MAIN SCENE";
            foreach (var b in bolts)
            {
                if (b.go == null || !b.go.activeSelf)
                    continue;
                // Progress from 0 at launch to 1 on arrival.
                float k = (now - b.t0) / b.dur;
                if (k >= 1f || !inGame)
                {
                    b.go.SetActive(false);
                    continue;
                }
                // The arc height follows sin(kπ), peaking halfway at 12% of the distance and
                // capped at 6; a 30-unit shot rises 3.6.
                Vector3 p = Vector3.Lerp(b.a, b.b, k) + Vector3.up * (Mathf.Sin(k * Mathf.PI) * Mathf.Min(6f, Vector3.Distance(b.a, b.b) * 0.12f));
                // point along the travel direction
                Vector3 np = Vector3.Lerp(b.a, b.b, Mathf.Min(1f, k + 0.05f)) + Vector3.up * (Mathf.Sin(Mathf.Min(1f, k + 0.05f) * Mathf.PI) * Mathf.Min(6f, Vector3.Distance(b.a, b.b) * 0.12f));
                b.go.transform.position = p;
                Vector3 dir = np - p;
                // Near the end the look-ahead point is clamped at the target, so dir can shrink to
                // nothing; in that case the last rotation is kept.
                if (dir.sqrMagnitude > 0.0001f)
                    b.go.transform.rotation = Quaternion.LookRotation(dir);
            }
        }

        class Bolt { public GameObject go; public Vector3 a; public Vector3 b; public float t0; public float dur; }
        static readonly List<Bolt> bolts = new List<Bolt>();
        static readonly MaterialPropertyBlock mpb = new MaterialPropertyBlock();
    }
}
