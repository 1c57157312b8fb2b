using UnityEngine;

namespace Unity.FPS.Game
{
    /// <summary>Deterministic per-pellet directions. degrees 0 = perfect.</summary>
    public static class ShotSpread
    {
        /// <summary>Same output for a given sequence and pellet.</summary>
        public static Vector3 Direction(Vector3 forward, float degrees, uint sequence, int pellet)
        {
            // The sequence and pellet index are mixed into the seed so each pellet of a shot gets
            // its own stream.
            uint state = sequence * 747796405u + (uint)(pellet * -1403630843) + 277803737u;
            // Cheap xorshift for reproducible spread across peers.
            float Next()
            {
                state ^= state << 13; state ^= state >> 17; state ^= state << 5;
                // The low 24 bits are scaled to [0,1), which keeps them exact in a float.
                return (state & 0xFFFFFF) / 16777216f;
            }

            float u = Next() * 2f - 1f;
            float theta = Next() * Mathf.PI * 2f;
            // u is uniform in [-1,1] and theta is an angle, which picks a uniformly random unit
            // vector on the sphere.
            float r = Mathf.Sqrt(Mathf.Max(0f, 1f - u * u));
            Vector3 rand = new Vector3(r * Mathf.Cos(theta), r * Mathf.Sin(theta), u);
            // Slerp fraction degrees/180: 0 returns forward exactly, and 180 allows any direction.
            return Vector3.Slerp(forward.normalized, rand, Mathf.Clamp01(degrees / 180f)).normalized;
        }
    }
}
