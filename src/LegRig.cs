using System;
using System.IO;
using System.Collections.Generic;
using Il2Cpp;
using Il2CppDitzelGames.FastIK;
using UnityEngine;

namespace WanderNet
{
    // Procedural legs for a body: the body's FastIK leg chains follow the body, stepping in two
    // alternating groups when a foot falls too far behind, and the resulting leg part poses are
    // packed into a LookAnim message at a fixed rate.
    public sealed class LegRig
    {
        const float StepTime = 0.28f;      // duration of one step
        const float SendInterval = 0.1f;   // 10 Hz leg pose replication

        readonly byte id;
        GameObject inst;
        readonly List<int> legParts = new List<int>();             // indexes into the body's part list
        readonly List<Transform> partTs;
        readonly List<FastIKFabric> legs = new List<FastIKFabric>();
        Vector3[] foot, from, to;
        float[] stepT;                                              // -1 = planted
        int[] group;                                                // two-step cadence groups
        float stepLen = 5f, lift = 2f;
        Vector3[] sentPos;
        Quaternion[] sentRot;
        float sendT, lastT;
        Vector3 lastPos;
        bool placed;
        public static int Rigs, Sends;

        // The chain's root joint: the FastIKFabric's own Root when set, otherwise found by walking
        // ChainLength + 1 parents up from the FastIKFabric.
        public static Transform RootOf(FastIKFabric f)
        {
            try { if (f.Root != null) return f.Root; } catch { }
            var t = f.transform;
            // Walks at most ChainLength + 1 steps and stops at the scene root if the hierarchy is
            // shorter.
            for (int i = 0; i < f.ChainLength + 1 && t.parent != null; i++, t = t.parent) ;
            return t;
        }

        LegRig(byte id, GameObject inst, List<Transform> partTs) { this.id = id; this.inst = inst; this.partTs = partTs; }

        public static LegRig Make(byte id, GameObject inst, List<Transform> partTs)
        {
            if (inst == null || partTs == null)
                return null;
            var fabs = inst.GetComponentsInChildren<FastIKFabric>(true);
            if (fabs == null || fabs.Length == 0)
                return null;
            var lr = new LegRig(id, inst, partTs);
            foreach (var f in fabs)
                if (f != null && f.Target != null && f.defaulRootPosition != null)
                    lr.legs.Add(f);
            if (lr.legs.Count == 0)
                return null;
            try
            {
                // the body's own leg controller gives the real step length when it has one
                var sc = inst.GetComponentInChildren<Il2Cpp.SpiderLegController2>(true);
                if (sc != null && sc.stepLength > 0.5f)
                    lr.stepLen = sc.stepLength;
            }
            catch { }
            // Lift is 40% of the step length, clamped to 1.5-4, e.g. the default 5 gives 2.
            lr.lift = Mathf.Clamp(lr.stepLen * 0.4f, 1.5f, 4f);
            var roots = new List<Transform>();
            foreach (var f in lr.legs)
            {
                var t = f.transform;
                // Same walk as RootOf without the Root field, used to tell which body parts belong
                // to legs.
                for (int i = 0; i < f.ChainLength + 1 && t.parent != null; i++, t = t.parent) ;
                roots.Add(t);
            }
            // every part under a chain root is a leg part
            for (int pi = 0; pi < partTs.Count; pi++)
            {
                var pt = partTs[pi];
                if (pt == null)
                    continue;
                foreach (var r in roots)
                    if (pt.IsChildOf(r))
                    {
                        lr.legParts.Add(pi);
                        break;
                    }
            }
            int n = lr.legs.Count;
            lr.foot = new Vector3[n];
            lr.from = new Vector3[n];
            lr.to = new Vector3[n];
            lr.stepT = new float[n];
            lr.group = new int[n];
            for (int i = 0; i < n; i++)
            {
                var rp = inst.transform.InverseTransformPoint(lr.legs[i].defaulRootPosition.position);
                // Legs in opposite quadrants of the body share a group, e.g. front-left and
                // back-right, so each group stands on a diagonal pair.
                lr.group[i] = (rp.x < 0f) != (rp.z < 0f) ? 1 : 0;
                lr.stepT[i] = -1f;
            }
            lr.sentPos = new Vector3[partTs.Count];
            lr.sentRot = new Quaternion[partTs.Count];
            Rigs++;
            return lr;
        }

        public void Dispose()
        {
            if (inst != null)
            {
                try { UnityEngine.Object.Destroy(inst); } catch { }
                inst = null;
            }
        }

        public void Tick(Transform ghost, float now)
        {
            if (inst == null || ghost == null)
                return;
            // The first tick has no time step, and long gaps are capped at one send interval so a
            // stall doesn't leap a step.
            float dt = lastT > 0f ? Mathf.Clamp(now - lastT, 0f, SendInterval) : 0f;
            lastT = now;
            if (Time.timeScale < 0.01f)
                dt = 0f;

            // the rig follows the ghost's position and rotation
            inst.transform.SetPositionAndRotation(ghost.position, ghost.rotation);

            Vector3 vel = dt > 0f ? (ghost.position - lastPos) / Mathf.Max(dt, 0.001f) : Vector3.zero;
            vel.y = 0f;
            // Jumps faster than 30 m/s are treated as teleports, not walking, so they don't throw
            // the feet ahead.
            if (vel.sqrMagnitude > 30f * 30f)
                vel = Vector3.zero;
            lastPos = ghost.position;

            int n = legs.Count;
            if (!placed)
            {
                for (int i = 0; i < n; i++)
                    foot[i] = legs[i].defaulRootPosition.position;
                placed = true;
            }

            // two-step cadence: no leg starts a step while any leg is mid-step, and then only legs of
            // the group that has fallen furthest behind.
            var maxDev = new float[2];
            bool stepping = false;
            for (int i = 0; i < n; i++)
            {
                if (stepT[i] >= 0f)
                    stepping = true;
                var cur = legs[i].defaulRootPosition.position;
                cur.y = foot[i].y;
                // Deviation is measured flat, with the rest spot lowered to the foot's height.
                maxDev[group[i]] = Mathf.Max(maxDev[group[i]], (foot[i] - cur).magnitude);
            }
            int pick = maxDev[0] >= maxDev[1] ? 0 : 1;   // the group that's fallen furthest behind goes first
            for (int i = 0; i < n; i++)
            {
                var cur = legs[i].defaulRootPosition.position;        // the leg's rest spot this frame
                if (stepT[i] >= 0f)
                {
                    // a smoothed glide from the old spot to the new one, lifted in an arc
                    stepT[i] += dt / StepTime;
                    float u = Mathf.Clamp01(stepT[i]);
                    // Smoothstep easing, so a step starts and ends slowly.
                    float e = u * u * (3f - 2f * u);
                    foot[i] = Vector3.Lerp(from[i], to[i], e) + Vector3.up * (Mathf.Sin(u * Mathf.PI) * lift);
                    if (u >= 1f)
                    {
                        stepT[i] = -1f;
                        foot[i] = to[i];
                    }
                }
                else if (!stepping && group[i] == pick)
                {
                    var planted = foot[i];
                    planted.y = cur.y;
                    // A planted foot steps once it is 60% of a step length from rest; it lands
                    // ahead by the velocity over one step, at most half a step.
                    if ((planted - cur).magnitude > stepLen * 0.6f)
                    {
                        from[i] = foot[i];
                        to[i] = cur + Vector3.ClampMagnitude(vel * StepTime, stepLen * 0.5f);
                        stepT[i] = 0f;
                    }
                }
                else
                {
                    // a foot more than 2.5 steps behind snaps to its rest spot
                    var held = foot[i];
                    held.y = cur.y;
                    if ((held - cur).magnitude > stepLen * 2.5f)
                        foot[i] = cur;
                }

                // place the chain root on the foot and solve
                try
                {
                    var rootT = RootOf(legs[i]);
                    if (rootT != null)
                        rootT.position = foot[i];
                    legs[i].ResolveIK();
                }
                catch { }
            }

            if (now >= sendT)
            {
                sendT = now + SendInterval;
                Send();
            }
        }

        // One message per tick: the body's hash, then every leg part that moved noticeably since the
        // last send (rig-local position and compressed rotation), kept under about 900 bytes.
        void Send()
        {
            if (!Looks.HashOf(id, out int hash))
                return;
            var m = inst.transform.worldToLocalMatrix;
            var ms = new MemoryStream(1024);
            var bw = new BinaryWriter(ms);
            int count = 0;
            foreach (var pi in legParts)
            {
                // The limit is checked before each 16-byte entry, so the body can reach about 916
                // bytes.
                if (ms.Length > 900)
                    break;
                var t = partTs[pi];
                if (t == null)
                    continue;
                var mW = m * t.localToWorldMatrix;
                var p = (Vector3)mW.GetColumn(3);
                var r = mW.rotation;
                // Parts moved less than 2 cm and turned under 1.5 degrees are skipped; the stored
                // pose is only updated for parts sent.
                if ((p - sentPos[pi]).sqrMagnitude < 0.0004f && Quaternion.Angle(r, sentRot[pi]) < 1.5f)
                    continue;
                sentPos[pi] = p;
                sentRot[pi] = r;
                count++;
                bw.Write((ushort)pi);
                bw.Write(Q(p.x));
                bw.Write(Q(p.y));
                bw.Write(Q(p.z));
                bw.Write((short)(r.x * 32767f));
                bw.Write((short)(r.y * 32767f));
                bw.Write((short)(r.z * 32767f));
                bw.Write((short)(r.w * 32767f));
            }
            if (count == 0)
                return;
            bw.Flush();
            var msg = new W(Msg.LookAnim, id);
            msg.b.Write(hash);
            msg.b.Write((ushort)count);
            msg.b.Write(ms.ToArray());
            var frame = msg.Bytes();
            // The frame goes through the local receive path rather than being sent here.
            Looks.HandleAnim(id, new R(frame), frame);
            Sends++;
        }

        /// <summary>
        /// Centimetre units in a short, clamped to about ±327 m from the rig.
        /// </summary>
        static short Q(float v) => (short)Mathf.Clamp(Mathf.RoundToInt(v * 100f), -32768, 32767);

        public static string Report()
        {
            return $" legRigs={Rigs} legSends={Sends}";
        }

        // Debug text: the first leg's joints and foot, then rig pose vs shown pose for up to six leg parts.
        public string Diag(Transform ghost)
        {
            var sb = new System.Text.StringBuilder();
            var m = inst.transform.worldToLocalMatrix;
            var f0 = legs[0];
            var t0 = f0.transform;
            sb.Append(" joints:");
            for (int i = 0; i <= f0.ChainLength && t0 != null; i++, t0 = t0.parent)
            {
                var lp = inst.transform.InverseTransformPoint(t0.position);
                sb.Append($" {t0.name}({lp.x:0.0},{lp.y:0.0},{lp.z:0.0})");
            }
            var fl = inst.transform.InverseTransformPoint(foot[0]);
            sb.Append($" foot({fl.x:0.0},{fl.y:0.0},{fl.z:0.0}) stepping={stepT[0] >= 0f}");
            int shown = 0;
            foreach (var pi in legParts)
            {
                if (shown >= 6)
                    break;
                var t = partTs[pi];
                if (t == null)
                    continue;
                var rp = (Vector3)(m * t.localToWorldMatrix).GetColumn(3);
                var gp = Looks.GhostPart(id, pi);
                string show = gp == null ? "none" : $"({gp.localPosition.x:0.0},{gp.localPosition.y:0.0},{gp.localPosition.z:0.0}) {gp.name}";
                sb.Append($"\n      part {pi} {t.name}: rig ({rp.x:0.0},{rp.y:0.0},{rp.z:0.0}) shown {show}");
                shown++;
            }
            sb.Append($"\n      ghost root scale {ghost.lossyScale.x:0.00}, rig root scale {inst.transform.lossyScale.x:0.00}, legParts {legParts.Count}/{partTs.Count}");
            return sb.ToString();
        }
    }
}
