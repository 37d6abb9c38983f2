/*
 * Logs every loaded particle system, grouped under its root object, with stone-like groups listed
 * first. Add keys each system by its root and caps each group, and Material adds the renderer's
 * material and shader. Each group then becomes one line, which IsStone classes by keyword. Any
 * exception ends the dump with a warning.
 */
using UnityEngine;

namespace SpellBrigadeElements.Game
{
    /// <summary>
    /// Every particle system and its material, grouped by root, for finding the stone ones.
    /// </summary>
    internal static class EffectsDump
    {
        public static void Run()
        {
            try
            {
                // A sorted dictionary, so the roots are listed alphabetically within each class.
                var roots = new System.Collections.Generic.SortedDictionary<string, System.Collections.Generic.List<string>>();
                foreach (var ps in Resources.FindObjectsOfTypeAll<ParticleSystem>())
                {
                    Add(roots, ps.transform, "PS", ps.name + Material(ps));
                }

                var stone = new System.Collections.Generic.List<string>();
                var other = new System.Collections.Generic.List<string>();
                foreach (var kv in roots)
                {
                    var line = kv.Key + ": " + string.Join("; ", kv.Value);
                    // The whole line is tested, root key included, so one matching system name
                    // marks its whole group as stone.
                    if (IsStone(line)) { stone.Add(line); } else { other.Add(line); }
                }
                ModLog.Info($"Effects dump: {roots.Count} effect roots, {stone.Count} look stone-like.");
                foreach (var s in stone) { ModLog.Info("  [stone] " + s); }
                foreach (var s in other) { ModLog.Info("  " + s); }
            }
            catch (System.Exception e)
            {
                ModLog.Warn("Effects dump failed: " + e.GetType().Name + ": " + e.Message);
            }
        }

        private static string Material(ParticleSystem ps)
        {
            var r = ps.GetComponent<ParticleSystemRenderer>();
            var m = r == null ? null : r.sharedMaterial;
            // Gives " [material/shader]" with "-" for a missing shader, or nothing when there is
            // no renderer or material.
            return m == null ? "" : $" [{m.name}/{(m.shader == null ? "-" : m.shader.name)}]";
        }

        private static void Add(System.Collections.Generic.SortedDictionary<string, System.Collections.Generic.List<string>> roots,
            Transform t, string kind, string what)
        {
            var r = t.root;
            // Roots in a valid scene are keyed "scene <name>" and the rest "prefab <name>"; roots
            // with the same key share one group.
            var key = (r.gameObject.scene.IsValid() ? "scene " : "prefab ") + r.name;
            if (!roots.TryGetValue(key, out var l)) { roots[key] = l = new System.Collections.Generic.List<string>(); }
            // Each group keeps at most 12 entries; the thirteenth adds a single "..." and any
            // later ones are dropped.
            if (l.Count < 12) { l.Add(kind + " " + what); } else if (l.Count == 12) { l.Add("..."); }
        }

        private static readonly string[] Stone =
        {
            "rock", "stone", "petrif", "spike", "debris", "dust",
            "crack", "slam", "ground", "shatter", "boulder", "earth",
            "sand", "impact", "explo", "shock"
        };

        /// <summary>
        /// Substring match on the lowercased text, so "Explosion" matches through "explo" and
        /// "underground" through "ground".
        /// </summary>
        private static bool IsStone(string s)
        {
            s = s.ToLowerInvariant();
            foreach (var w in Stone) { if (s.Contains(w)) { return true; } }
            return false;
        }
    }
}
