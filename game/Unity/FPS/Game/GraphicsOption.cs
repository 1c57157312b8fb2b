/*
 * Enumerates the graphics settings that can be adjusted, from anti-aliasing through anisotropic
 * texture filtering.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Unity.FPS.Game
{
    public enum GraphicsOption
    {
        AntiAliasing, RenderScale, Upscaler, Shadows, AmbientOcclusion, Bloom,
        MotionBlur, FilmGrain, Vignette, Textures, Anisotropic
    }
}
