// Stand-in for Unity's AnimationCurve, Keyframe, Gradient and their keys (see README): keys held sorted by time, nothing evaluated.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Keyframe
    {
        public float time;
        public float value;
        public float inTangent;
        public float outTangent;

        public Keyframe(float time, float value) : this(time, value, 0f, 0f)
        {
        }

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time;
            this.value = value;
            this.inTangent = inTangent;
            this.outTangent = outTangent;
        }
    }

    /// <summary>Keys sorted by time.</summary>
    [Serializable]
    public class AnimationCurve : IEquatable<AnimationCurve>
    {
        // Not readonly: Instantiate's deep copy of engine types copies it.
        private List<Keyframe> m_Keys = new List<Keyframe>();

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
            }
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
            // Times that are only nearly equal also give a single-key curve here, unlike Unity,
            // which makes that check by exact equality (EaseInOut does the same).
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
            if (other.m_Keys.Count != m_Keys.Count)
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

    /// <summary>Colour and alpha keys sorted by time (default: opaque white).</summary>
    [Serializable]
    public class Gradient : IEquatable<Gradient>
    {
        private GradientColorKey[] m_ColorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] m_AlphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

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
            if (m_ColorKeys.Length != other.m_ColorKeys.Length || m_AlphaKeys.Length != other.m_AlphaKeys.Length)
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
