// Stand-in for Unity's Visual Effect Graph (UnityEngine.VFX): a graph asset declares its exposed
// gradient and vector properties with their values, and a visual effect reads them, overriding
// the ones set on it. Nothing is simulated or drawn.
using System.Collections.Generic;

namespace UnityEngine.VFX
{
    /// <summary>A compiled graph: its exposed properties by id, with their default values.</summary>
    public sealed class VisualEffectAsset : Object
    {
        internal readonly Dictionary<int, Gradient> _gradients = new();
        internal readonly Dictionary<int, Vector4> _vectors = new();
    }

    public sealed class VFXRenderer : Renderer
    {
    }

    public sealed class VisualEffect : Behaviour
    {
        // Values set on this effect; replaced, never edited in place, so Instantiate's copies stay apart.
        private Dictionary<int, Gradient> _gradients = new();
        private Dictionary<int, Vector4> _vectors = new();

        public VisualEffectAsset visualEffectAsset { get; set; }

        public bool HasGradient(int nameID) => visualEffectAsset != null && visualEffectAsset._gradients.ContainsKey(nameID);

        /// <summary>A copy of the gradient; null if the graph has no such property.</summary>
        public Gradient GetGradient(int nameID)
        {
            if (!HasGradient(nameID)) return null!;
            return Copy(_gradients.TryGetValue(nameID, out var g) ? g : visualEffectAsset._gradients[nameID]);
        }

        public void SetGradient(int nameID, Gradient gradient)
        {
            if (!HasGradient(nameID) || gradient is null) return;
            _gradients = new Dictionary<int, Gradient>(_gradients) { [nameID] = Copy(gradient) };
        }

        public bool HasVector4(int nameID) => visualEffectAsset != null && visualEffectAsset._vectors.ContainsKey(nameID);

        public Vector4 GetVector4(int nameID)
        {
            if (!HasVector4(nameID)) return default;
            return _vectors.TryGetValue(nameID, out var v) ? v : visualEffectAsset._vectors[nameID];
        }

        public void SetVector4(int nameID, Vector4 v)
        {
            if (!HasVector4(nameID)) return;
            _vectors = new Dictionary<int, Vector4>(_vectors) { [nameID] = v };
        }

        private static Gradient Copy(Gradient g)
        {
            var copy = new Gradient { mode = g.mode };
            copy.SetKeys(g.colorKeys, g.alphaKeys);
            return copy;
        }
    }
}
