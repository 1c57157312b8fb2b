/*
 * Adds, swaps or removes a team-colored outline material as an extra material slot on a
 * character's visible mesh renderers. Apply filters the renderers under a body root, skipping
 * hitbox, bone-hit and ragdoll collider meshes and any whose names contain lod1 to lod3, then
 * hands each one to ApplyToRenderer with the red or blue material. The shader and both materials
 * are static, created lazily and shared by every instance, so all outlined renderers point at the
 * same two material objects.
 */
using UnityEngine;

namespace Unity.FPS.Gameplay
{
    public class PlayerTeamOutline : MonoBehaviour
    {
        private const string OutlineName = "TeamOutline";
        private static readonly Color Red = new Color(1f, 0.12f, 0.12f, 1f);
        private static readonly Color Blue = new Color(0.15f, 0.45f, 1f, 1f);

        private static Shader s_Shader;
        private static Material s_Red;
        private static Material s_Blue;

        public void Apply(GameObject bodyRoot, ArenaTeam team, bool visible)
        {
            if (bodyRoot == null) return;
            EnsureMaterials();
            // Any team other than Red gets blue. If the shader was never found, both materials
            // stay null and Apply does nothing.
            Material mat = team == ArenaTeam.Red ? s_Red : s_Blue;
            if (mat == null) return;

            var renderers = bodyRoot.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer r = renderers[i];
                if (r == null) continue;
                if (!(r is SkinnedMeshRenderer) && !(r is MeshRenderer)) continue;
                string n = r.name;
                if (n.StartsWith("Hitbox_") || n.StartsWith("BoneHit_") || n.StartsWith("RagdollCol")) continue;
                if (n.IndexOf("lod1", System.StringComparison.OrdinalIgnoreCase) >= 0) continue;
                if (n.IndexOf("lod2", System.StringComparison.OrdinalIgnoreCase) >= 0) continue;
                if (n.IndexOf("lod3", System.StringComparison.OrdinalIgnoreCase) >= 0) continue;
                ApplyToRenderer(r, mat, visible);
            }
        }

        private static void ApplyToRenderer(Renderer renderer, Material outline, bool visible)
        {
            Material[] mats = renderer.sharedMaterials;
            // An outline slot is recognised only by its name prefix, and the search stops at the
            // first match, so any later duplicates are left as they are.
            int existing = -1;
            for (int i = 0; i < mats.Length; i++)
            {
                if (mats[i] != null && mats[i].name.StartsWith(OutlineName))
                {
                    existing = i;
                    break;
                }
            }

            if (!visible)
            {
                if (existing < 0) return;
                // Removes exactly one slot: for example, [body, outline, hair] becomes [body,
                // hair].
                Material[] trimmed = new Material[mats.Length - 1];
                int w = 0;
                for (int i = 0; i < mats.Length; i++)
                    if (i != existing) trimmed[w++] = mats[i];
                renderer.sharedMaterials = trimmed;
                return;
            }

            if (existing >= 0)
            {
                // An outline in the other team's color is replaced in place, so the slot count
                // stays the same.
                if (mats[existing] != outline)
                {
                    mats[existing] = outline;
                    renderer.sharedMaterials = mats;
                }
                return;
            }

            // With no outline yet, it is appended as the last slot: [body] becomes [body,
            // outline].
            Material[] appended = new Material[mats.Length + 1];
            for (int i = 0; i < mats.Length; i++) appended[i] = mats[i];
            appended[mats.Length] = outline;
            renderer.sharedMaterials = appended;
        }

        private static void EnsureMaterials()
        {
            if (s_Shader == null)
                s_Shader = Shader.Find("FPSFootball/TeamOutline");
            // Creates nothing until the shader is found; each later call tries Shader.Find again.
            if (s_Shader == null) return;
            if (s_Red == null) s_Red = CreateOutline(Red);
            if (s_Blue == null) s_Blue = CreateOutline(Blue);
        }

        private static Material CreateOutline(Color color)
        {
            // HideAndDontSave keeps the shared material out of the hierarchy and scene saves, and
            // stops scene loads from unloading it.
            var m = new Material(s_Shader)
            {
                name = OutlineName,
                hideFlags = HideFlags.HideAndDontSave
            };
            m.SetColor("_Color", color);
            m.SetFloat("_Width", 0.03f);
            return m;
        }
    }
}
