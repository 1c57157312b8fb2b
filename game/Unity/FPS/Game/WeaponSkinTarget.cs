/*
 * Replaces every material slot of each listed paint renderer with a single skin material. It
 * remembers the last material applied, so a repeat call with the same material does nothing.
 */
using UnityEngine;

namespace Unity.FPS.Game
{
    /// <summary>Applies a skin material to a weapon's paint renderers.</summary>
    public class WeaponSkinTarget : MonoBehaviour
    {
        public string WeaponId;
        public Renderer[] PaintRenderers; // barrels/receiver only; sights stay normal
        private Material m_Applied;

        public void Apply(Material material)
        {
            // A null material is ignored, so it cannot clear a skin already applied.
            if (material == null || material == m_Applied) return;
            m_Applied = material;
            foreach (var renderer in PaintRenderers)
            {
                if (renderer == null) continue;
                var shared = renderer.sharedMaterials;
                // sharedMaterials returns an array copy, so the edited array must be assigned back
                // for the change to reach the renderer.
                for (int i = 0; i < shared.Length; i++) shared[i] = material;
                renderer.sharedMaterials = shared;
            }
        }
    }
}
