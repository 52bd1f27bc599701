// Stand-in for the inverse-kinematics leg library: a FABRIK bone chain that reaches for a target.
using System;
using UnityEngine;

namespace Il2CppDitzelGames.FastIK
{
    public class FastIKFabric : MonoBehaviour
    {
        public int ChainLength = 2;
        public Transform Target, Pole, Root, defaulRootPosition;
        public int Iterations = 10;
        public float Delta = 0.001f;
        Transform[] bones;
        float[] lengths;

        public void TryInitialize()
        {
            bones = new Transform[ChainLength + 1];
            lengths = new float[ChainLength];
            var t = transform;
            for (int i = ChainLength; i >= 0; i--)
            {
                bones[i] = t;
                if (i < ChainLength) lengths[i] = (bones[i + 1].position - t.position).magnitude;
                if (t.parent == null && i > 0) { bones = null; return; }
                t = t.parent;
            }
            if (Root == null) Root = bones[0].parent;
        }

        // Moves the bone positions so the chain's tip reaches the target, keeping each bone's length.
        public void ResolveIK()
        {
            if (Target == null) return;
            if (bones == null || bones.Length != ChainLength + 1) TryInitialize();
            if (bones == null) return;
            int n = bones.Length;
            var p = new Vector3[n];
            for (int i = 0; i < n; i++) p[i] = bones[i].position;
            Vector3 root = p[0], goal = Target.position;
            float total = 0f; foreach (var l in lengths) total += l;
            if ((goal - root).sqrMagnitude >= total * total)
            {
                var dir = (goal - root).normalized;
                for (int i = 1; i < n; i++) p[i] = p[i - 1] + dir * lengths[i - 1];
            }
            else
            {
                for (int it = 0; it < Iterations && (p[n - 1] - goal).sqrMagnitude > Delta * Delta; it++)
                {
                    p[n - 1] = goal;
                    for (int i = n - 2; i > 0; i--) p[i] = p[i + 1] + (p[i] - p[i + 1]).normalized * lengths[i];
                    for (int i = 1; i < n; i++) p[i] = p[i - 1] + (p[i] - p[i - 1]).normalized * lengths[i - 1];
                }
            }
            for (int i = 1; i < n; i++) bones[i].position = p[i];
        }
    }
}
