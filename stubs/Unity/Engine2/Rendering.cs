// Stand-in for UnityEngine.Rendering (engine): shadow and queue enums, and a command buffer that records its draws.
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, ShadowsOnly = 3 }

    public enum RenderQueue { Transparent = 3000 }

    public class CommandBuffer
    {
        internal RenderTexture target;
        internal bool clear; internal Color clearColor;
        internal Matrix4x4 view = Matrix4x4.identity, proj = Matrix4x4.identity;
        internal readonly List<(Renderer r, Material m)> draws = new();
        public string name { get; set; } = "";
        public void SetRenderTarget(RenderTexture rt) => target = rt;
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) { clear = clearColor; this.clearColor = backgroundColor; }
        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) { this.view = view; this.proj = proj; }
        /// <summary>
        /// Records only the renderer and material, dropping submesh and pass; unlike Unity, nothing
        /// is rendered into the target.
        /// </summary>
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex = 0, int shaderPass = -1) => draws.Add((renderer, material));
        public void Release() => draws.Clear();
    }
}
