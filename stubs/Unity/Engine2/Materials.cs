// Stand-in for UnityEngine's Shader, Material and MaterialPropertyBlock (engine): names, colours and queues, nothing drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> known = new();
        public static Shader Find(string name)
        {
            // An unknown name makes and caches a new shader, unlike Unity, where Shader.Find
            // returns null for a missing shader.
            if (!known.TryGetValue(name, out var s) || s == null) known[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source) { shader = source.shader; color = source.color; renderQueue = source.renderQueue; name = source.name; }
        public Shader shader { get; set; }
        public Color color { get; set; } = Color.white;
        public int renderQueue { get; set; } = 2000;
    }

    public class MaterialPropertyBlock
    {
        private readonly Dictionary<string, Color> colors = new();
        public void SetColor(string name, Color value) => colors[name] = value;
        internal MaterialPropertyBlock CopyTo(MaterialPropertyBlock to) { to.colors.Clear(); foreach (var kv in colors) to.colors[kv.Key] = kv.Value; return to; }
    }
}
