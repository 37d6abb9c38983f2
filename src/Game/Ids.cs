using UnityEngine;

namespace SpellBrigadeElements.Game
{
    /// <summary>
    /// Shader property ids by name, through the internal call directly.
    /// </summary>
    internal static class Ids
    {
        public static int Of(string name)
        {
            unsafe
            {
                // The string is pinned, so the pointer in the span stays valid for the call; a
                // null name throws at name.Length.
                fixed (char* p = name)
                {
                    var span = new UnityEngine.Bindings.ManagedSpanWrapper(p, name.Length);
                    // The id comes from the name's characters and length, without a managed string
                    // conversion.
                    return Shader.PropertyToID_Injected(ref span);
                }
            }
        }
    }
}
