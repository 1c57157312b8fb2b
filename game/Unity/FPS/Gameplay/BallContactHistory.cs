/*
 * Keeps the last 32 timestamped ball positions in a ring buffer so callers can ask where the ball
 * was at a past moment, or whether it touched a sphere shortly before now. Record overwrites the
 * oldest slot once the buffer is full. Lookups walk backward from the newest entry and depend on
 * times rising with each Record.
 */
using UnityEngine;

namespace Unity.FPS.Gameplay
{
    public sealed class BallContactHistory
    {
        /// <summary>
        /// times.Length serves as the capacity for both arrays.
        /// </summary>
        private readonly Vector3[] positions = new Vector3[32];
        private readonly float[] times = new float[32];
        private int count;
        private int next;

        public void Clear()
        {
            // Old samples stay in the arrays but are unreachable once count is zero.
            count = next = 0;
        }

        public void Record(float time, Vector3 position)
        {
            positions[next] = position;
            times[next] = time;
            // After slot 31 the next write wraps to slot 0.
            next = (next + 1) % times.Length;
            count = Mathf.Min(count + 1, times.Length);
        }

        public bool TryPosition(float time, out Vector3 position)
        {
            position = default;
            if (count == 0)
                return false;
            // With next at 0 the newest sample sits in slot 31.
            int newest = (next + times.Length - 1) % times.Length;
            if (time >= times[newest])
            {
                position = positions[newest];
                // With the newest sample at 1.00, a query at 1.04 returns true and one at 1.06
                // returns false, though position is filled either way.
                return time - times[newest] <= 0.05f;
            }
            for (int i = 1; i < count; i++)
            {
                int older = (newest + times.Length - 1) % times.Length;
                if (time >= times[older])
                {
                    // With samples at 0.9 and 1.0, a query at 0.95 lands halfway between them.
                    position = Vector3.Lerp(positions[older], positions[newest], Mathf.InverseLerp(times[older], times[newest], time));
                    return true;
                }
                newest = older;
            }
            // Reached when the query is older than the oldest kept sample.
            return false;
        }

        public bool HadContact(Vector3 center, float radius, float now, float lookback)
        {
            // Lookback is clamped to 0–0.15; now 2.0 with lookback 0.5 gives earliest 1.85.
            float earliest = now - Mathf.Clamp(lookback, 0f, 0.15f);
            for (int i = 0; i < count; i++)
            {
                int latest = (next + times.Length - 1 - i) % times.Length;
                if (times[latest] <= now && times[latest] >= earliest
                    && (positions[latest] - center).sqrMagnitude <= radius * radius)
                {
                    return true;
                }
                // Also tests the path between this sample and the one before it, clipped to the
                // window.
                if (i + 1 < count)
                {
                    int older = (latest + times.Length - 1) % times.Length;
                    float a = Mathf.Max(earliest, times[older]);
                    float b = Mathf.Min(now, times[latest]);
                    if (a <= b && times[latest] > times[older])
                    {
                        var start = Vector3.Lerp(positions[older], positions[latest],
                            Mathf.InverseLerp(times[older], times[latest], a));
                        var end = Vector3.Lerp(positions[older], positions[latest],
                            Mathf.InverseLerp(times[older], times[latest], b));
                        // Passing center as both ends treats the sphere as a fixed point swept
                        // against the moving ball.
                        if (Sweep(center, center, start, end, radius, out _))
                            return true;
                    }
                }
                // The segment reaching back to this sample has already been tested, so older
                // samples add nothing.
                if (times[latest] < earliest)
                    break;
            }
            return false;
        }

        // Sweeps a point moving from start to end against a ball moving from
        // ballStart to ballEnd. Returns the first contact fraction in [0,1]; a
        // point already inside the radius at the start counts as contact.
        public static bool Sweep(Vector3 start, Vector3 end, Vector3 ballStart, Vector3 ballEnd, float radius, out float fraction)
        {
            fraction = 0f;
            // Works in the ball's frame: the point starts at origin and moves by travel.
            var origin = start - ballStart;
            var travel = (end - start) - (ballEnd - ballStart);
            float c = origin.sqrMagnitude - radius * radius;
            if (c <= 0f)
                return true;
            float a = travel.sqrMagnitude;
            float b = Vector3.Dot(origin, travel);
            // Solves a·t² + 2b·t + c = 0 for |origin + t·travel| = radius; origin (2,0,0), travel
            // (-4,0,0), radius 1 gives a=16, b=-8, c=3, discriminant 16.
            float discriminant = b * b - a * c;
            // Nearly zero relative motion with a start outside the radius can never reach contact.
            if (a < 1e-7f || discriminant < 0f)
                return false;
            // The smaller root is the entry time; the example above gives (8−4)/16 = 0.25.
            fraction = (-b - Mathf.Sqrt(discriminant)) / a;
            return fraction >= 0f && fraction <= 1f;
        }
    }
}
