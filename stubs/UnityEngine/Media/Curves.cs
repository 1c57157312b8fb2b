// Stand-in for Unity's AnimationCurve, Keyframe, Gradient and their keys (see README): real evaluation.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum WrapMode
    {
        Default = 0,
        Once = 1,
        Clamp = 1,
        Loop = 2,
        PingPong = 4,
        ClampForever = 8
    }

    public enum WeightedMode
    {
        None = 0,
        In = 1,
        Out = 2,
        Both = 3
    }

    public enum GradientMode
    {
        Blend = 0,
        Fixed = 1,
        PerceptualBlend = 2
    }

    public struct Keyframe
    {
        public float time;
        public float value;
        public float inTangent;
        public float outTangent;
        public float inWeight;
        public float outWeight;
        public WeightedMode weightedMode;
        public int tangentMode;

        public Keyframe(float time, float value) : this(time, value, 0f, 0f)
        {
        }

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time;
            this.value = value;
            this.inTangent = inTangent;
            this.outTangent = outTangent;
            inWeight = 1f / 3f;
            outWeight = 1f / 3f;
            weightedMode = WeightedMode.None;
            tangentMode = 0;
        }

        public Keyframe(float time, float value, float inTangent, float outTangent, float inWeight, float outWeight)
            : this(time, value, inTangent, outTangent)
        {
            this.inWeight = inWeight;
            this.outWeight = outWeight;
        }
    }

    /// <summary>Keys sorted by time; Evaluate is cubic Hermite between keys, like Unity's unweighted curves.</summary>
    [Serializable]
    public class AnimationCurve : IEquatable<AnimationCurve>
    {
        // Not readonly: Instantiate's deep copy of engine types copies it.
        private List<Keyframe> m_Keys = new List<Keyframe>();

        public WrapMode preWrapMode = WrapMode.ClampForever;
        public WrapMode postWrapMode = WrapMode.ClampForever;

        public AnimationCurve()
        {
        }

        public AnimationCurve(params Keyframe[] keys)
        {
            if (keys != null)
            {
                m_Keys.AddRange(keys);
                Sort();
            }
        }

        public Keyframe[] keys
        {
            get { return m_Keys.ToArray(); }
            set
            {
                m_Keys.Clear();
                if (value != null)
                {
                    m_Keys.AddRange(value);
                }
                Sort();
            }
        }

        public int length => m_Keys.Count;

        public Keyframe this[int index] => m_Keys[index];

        public int AddKey(float time, float value)
        {
            int index = AddKey(new Keyframe(time, value));
            if (index >= 0)
            {
                SmoothTangents(index, 0f);
                if (index > 0) SmoothTangents(index - 1, 0f);
                if (index < m_Keys.Count - 1) SmoothTangents(index + 1, 0f);
            }
            return index;
        }

        /// <summary>Returns the index of the new key, or -1 when a key already sits at that time.</summary>
        public int AddKey(Keyframe key)
        {
            for (int i = 0; i < m_Keys.Count; i++)
            {
                if (Mathf.Approximately(m_Keys[i].time, key.time))
                {
                    return -1;
                }
            }
            m_Keys.Add(key);
            Sort();
            return m_Keys.IndexOf(key);
        }

        public void CopyFrom(AnimationCurve other)
        {
            m_Keys.Clear();
            if (other != null)
            {
                m_Keys.AddRange(other.m_Keys);
                preWrapMode = other.preWrapMode;
                postWrapMode = other.postWrapMode;
            }
        }

        /// <summary>Sets both tangents of a key from its neighbours (Catmull-Rom slope), blended toward flat by weight.</summary>
        public void SmoothTangents(int index, float weight)
        {
            if (index < 0 || index >= m_Keys.Count)
            {
                return;
            }
            Keyframe k = m_Keys[index];
            float slope = 0f;
            if (m_Keys.Count > 1)
            {
                Keyframe a = m_Keys[Math.Max(0, index - 1)];
                Keyframe b = m_Keys[Math.Min(m_Keys.Count - 1, index + 1)];
                float dt = b.time - a.time;
                slope = dt > 0f ? (b.value - a.value) / dt : 0f;
            }
            slope *= 1f - Mathf.Clamp01(weight);
            k.inTangent = slope;
            k.outTangent = slope;
            m_Keys[index] = k;
        }

        public float Evaluate(float time)
        {
            int count = m_Keys.Count;
            if (count == 0)
            {
                return 0f;
            }
            if (count == 1)
            {
                return m_Keys[0].value;
            }
            float start = m_Keys[0].time;
            float end = m_Keys[count - 1].time;
            float span = end - start;
            if (time < start)
            {
                time = Wrap(time, start, span, preWrapMode);
            }
            else if (time > end)
            {
                time = Wrap(time, start, span, postWrapMode);
            }
            if (time <= start)
            {
                return m_Keys[0].value;
            }
            if (time >= end)
            {
                return m_Keys[count - 1].value;
            }
            for (int i = 0; i < count - 1; i++)
            {
                Keyframe k0 = m_Keys[i];
                Keyframe k1 = m_Keys[i + 1];
                if (time >= k0.time && time <= k1.time)
                {
                    return Hermite(k0, k1, time);
                }
            }
            return m_Keys[count - 1].value;
        }

        private static float Wrap(float time, float start, float span, WrapMode mode)
        {
            if (span <= 0f)
            {
                return start;
            }
            if (mode == WrapMode.Loop)
            {
                return start + MediaMath.Repeat(time - start, span);
            }
            if (mode == WrapMode.PingPong)
            {
                return start + MediaMath.PingPong(time - start, span);
            }
            return time;
        }

        private static float Hermite(Keyframe k0, Keyframe k1, float time)
        {
            float dt = k1.time - k0.time;
            if (dt <= 0f)
            {
                return k1.value;
            }
            // An infinite tangent means a step, as in Unity's constant keys.
            if (float.IsInfinity(k0.outTangent) || float.IsInfinity(k1.inTangent))
            {
                return k0.value;
            }
            float t = (time - k0.time) / dt;
            float t2 = t * t;
            float t3 = t2 * t;
            float m0 = k0.outTangent * dt;
            float m1 = k1.inTangent * dt;
            float h00 = 2f * t3 - 3f * t2 + 1f;
            float h10 = t3 - 2f * t2 + t;
            float h01 = -2f * t3 + 3f * t2;
            float h11 = t3 - t2;
            return h00 * k0.value + h10 * m0 + h01 * k1.value + h11 * m1;
        }

        private void Sort()
        {
            m_Keys.Sort((a, b) => a.time.CompareTo(b.time));
        }

        public static AnimationCurve Constant(float timeStart, float timeEnd, float value)
        {
            return Linear(timeStart, value, timeEnd, value);
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (Mathf.Approximately(timeStart, timeEnd))
            {
                return new AnimationCurve(new Keyframe(timeStart, valueStart));
            }
            float slope = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
        }

        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (Mathf.Approximately(timeStart, timeEnd))
            {
                return new AnimationCurve(new Keyframe(timeStart, valueStart));
            }
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, 0f), new Keyframe(timeEnd, valueEnd, 0f, 0f));
        }

        public bool Equals(AnimationCurve other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            if (other.m_Keys.Count != m_Keys.Count || other.preWrapMode != preWrapMode || other.postWrapMode != postWrapMode)
            {
                return false;
            }
            for (int i = 0; i < m_Keys.Count; i++)
            {
                if (!m_Keys[i].Equals(other.m_Keys[i]))
                {
                    return false;
                }
            }
            return true;
        }

        public override bool Equals(object o)
        {
            return Equals(o as AnimationCurve);
        }

        public override int GetHashCode()
        {
            return m_Keys.Count;
        }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    /// <summary>Colour and alpha keys; Evaluate blends them like Unity (default: opaque white).</summary>
    [Serializable]
    public class Gradient : IEquatable<Gradient>
    {
        private GradientColorKey[] m_ColorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] m_AlphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientMode mode = GradientMode.Blend;

        public GradientColorKey[] colorKeys
        {
            get { return (GradientColorKey[])m_ColorKeys.Clone(); }
            set { m_ColorKeys = SortColor(value); }
        }

        public GradientAlphaKey[] alphaKeys
        {
            get { return (GradientAlphaKey[])m_AlphaKeys.Clone(); }
            set { m_AlphaKeys = SortAlpha(value); }
        }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            m_ColorKeys = SortColor(colorKeys);
            m_AlphaKeys = SortAlpha(alphaKeys);
        }

        public Color Evaluate(float time)
        {
            time = Mathf.Clamp01(time);
            Color c = EvaluateColor(time);
            c.a = EvaluateAlpha(time);
            return c;
        }

        private Color EvaluateColor(float time)
        {
            GradientColorKey[] k = m_ColorKeys;
            if (k.Length == 0)
            {
                return Color.white;
            }
            if (time <= k[0].time)
            {
                return k[0].color;
            }
            for (int i = 0; i < k.Length - 1; i++)
            {
                if (time <= k[i + 1].time)
                {
                    if (mode == GradientMode.Fixed)
                    {
                        return k[i + 1].color;
                    }
                    float span = k[i + 1].time - k[i].time;
                    float t = span > 0f ? (time - k[i].time) / span : 1f;
                    return Color.Lerp(k[i].color, k[i + 1].color, t);
                }
            }
            return k[k.Length - 1].color;
        }

        private float EvaluateAlpha(float time)
        {
            GradientAlphaKey[] k = m_AlphaKeys;
            if (k.Length == 0)
            {
                return 1f;
            }
            if (time <= k[0].time)
            {
                return k[0].alpha;
            }
            for (int i = 0; i < k.Length - 1; i++)
            {
                if (time <= k[i + 1].time)
                {
                    if (mode == GradientMode.Fixed)
                    {
                        return k[i + 1].alpha;
                    }
                    float span = k[i + 1].time - k[i].time;
                    float t = span > 0f ? (time - k[i].time) / span : 1f;
                    return Mathf.Lerp(k[i].alpha, k[i + 1].alpha, t);
                }
            }
            return k[k.Length - 1].alpha;
        }

        private static GradientColorKey[] SortColor(GradientColorKey[] keys)
        {
            GradientColorKey[] copy = keys != null ? (GradientColorKey[])keys.Clone() : new GradientColorKey[0];
            Array.Sort(copy, (a, b) => a.time.CompareTo(b.time));
            return copy;
        }

        private static GradientAlphaKey[] SortAlpha(GradientAlphaKey[] keys)
        {
            GradientAlphaKey[] copy = keys != null ? (GradientAlphaKey[])keys.Clone() : new GradientAlphaKey[0];
            Array.Sort(copy, (a, b) => a.time.CompareTo(b.time));
            return copy;
        }

        public bool Equals(Gradient other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            if (mode != other.mode || m_ColorKeys.Length != other.m_ColorKeys.Length || m_AlphaKeys.Length != other.m_AlphaKeys.Length)
            {
                return false;
            }
            for (int i = 0; i < m_ColorKeys.Length; i++)
            {
                if (!m_ColorKeys[i].Equals(other.m_ColorKeys[i]))
                {
                    return false;
                }
            }
            for (int i = 0; i < m_AlphaKeys.Length; i++)
            {
                if (!m_AlphaKeys[i].Equals(other.m_AlphaKeys[i]))
                {
                    return false;
                }
            }
            return true;
        }

        public override bool Equals(object o)
        {
            return Equals(o as Gradient);
        }

        public override int GetHashCode()
        {
            return m_ColorKeys.Length * 31 + m_AlphaKeys.Length;
        }
    }
}
