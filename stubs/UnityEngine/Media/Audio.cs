// Stand-in for Unity's AudioSource, AudioClip, AudioListener and UnityEngine.Audio's AudioMixerGroup (see README): playback is tracked on the simulated clock, no sound is made.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}

namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic = 0,
        Linear = 1,
        Custom = 2
    }

    /// <summary>Sample data held in memory (interleaved floats), as made by AudioClip.Create.</summary>
    public sealed class AudioClip : Object
    {
        private float[] m_Data = new float[0];

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        /// <summary>Seconds: samples / frequency.</summary>
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            var clip = new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                m_Data = new float[(long)lengthSamples * channels]
            };
            return clip;
        }

        /// <summary>Writes interleaved samples starting at the given sample frame, wrapping at the end like Unity.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || m_Data.Length == 0 || offsetSamples < 0 || offsetSamples >= samples)
            {
                return false;
            }
            int start = offsetSamples * channels;
            int count = Math.Min(data.Length, m_Data.Length);
            for (int i = 0; i < count; i++)
            {
                m_Data[(start + i) % m_Data.Length] = data[i];
            }
            return true;
        }

        /// <summary>Reads interleaved samples starting at the given sample frame, wrapping at the end like Unity.</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || m_Data.Length == 0 || offsetSamples < 0 || offsetSamples >= samples)
            {
                return false;
            }
            int start = offsetSamples * channels;
            int count = Math.Min(data.Length, m_Data.Length);
            for (int i = 0; i < count; i++)
            {
                data[i] = m_Data[(start + i) % m_Data.Length];
            }
            return true;
        }
    }

    /// <summary>
    /// The audio clock: unscaled simulated time minus the time AudioListener.pause was on.
    /// </summary>
    internal static class AudioClock
    {
        private static double s_PausedTotal;
        private static double s_PausedAt = double.NaN;

        public static double Now
        {
            get
            {
                double t = Time.unscaledTime;
                double paused = s_PausedTotal + (double.IsNaN(s_PausedAt) ? 0.0 : Math.Max(0.0, t - s_PausedAt));
                return t - paused;
            }
        }

        public static void SetPaused(bool paused)
        {
            double t = Time.unscaledTime;
            if (paused && double.IsNaN(s_PausedAt))
            {
                s_PausedAt = t;
            }
            else if (!paused && !double.IsNaN(s_PausedAt))
            {
                s_PausedTotal += Math.Max(0.0, t - s_PausedAt);
                s_PausedAt = double.NaN;
            }
        }
    }

    public sealed class AudioListener : Behaviour
    {
        private static float s_Volume = 1f;
        private static bool s_Pause;

        /// <summary>Master volume, clamped to 0..1.</summary>
        public static float volume
        {
            get { return s_Volume; }
            set { s_Volume = Mathf.Clamp01(value); }
        }

        /// <summary>While paused, sources' play positions do not advance.</summary>
        public static bool pause
        {
            get { return s_Pause; }
            set
            {
                s_Pause = value;
                AudioClock.SetPaused(value);
            }
        }
    }

    /// <summary>
    /// Play position advances on the audio clock by |pitch| per second; a non-looping clip stops
    /// when its length has passed. One-shots count toward isPlaying until they end.
    /// </summary>
    public sealed class AudioSource : Behaviour
    {
        [SerializeField] private AudioClip m_Clip;
        [SerializeField] private float m_Volume = 1f;
        [SerializeField] private float m_Pitch = 1f;
        private bool m_Playing;
        private bool m_Paused;
        private double m_Position;
        private double m_Mark;
        private double m_StartAt;
        private readonly List<double> m_OneShotEnds = new List<double>();

        public bool loop;
        public bool mute;
        public bool playOnAwake = true;
        public float spatialBlend;
        public int priority = 128;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public AudioRolloffMode rolloffMode = AudioRolloffMode.Logarithmic;
        public float dopplerLevel = 1f;
        public float spread;
        public bool ignoreListenerPause;
        public AudioMixerGroup outputAudioMixerGroup;

        public AudioClip clip
        {
            get { return m_Clip; }
            set
            {
                if (ReferenceEquals(m_Clip, value))
                {
                    return;
                }
                m_Clip = value;
                m_Playing = false;
                m_Paused = false;
                m_Position = 0.0;
            }
        }

        public float volume
        {
            get { return m_Volume; }
            set { m_Volume = Mathf.Clamp01(value); }
        }

        public float pitch
        {
            get { return m_Pitch; }
            set
            {
                Settle();
                m_Pitch = Mathf.Clamp(value, -3f, 3f);
            }
        }

        private double Now => ignoreListenerPause ? Time.unscaledTime : AudioClock.Now;

        // Brings m_Position up to the clock and stops a finished, non-looping clip.
        private void Settle()
        {
            double now = Now;
            if (m_Playing && !m_Paused)
            {
                if (now < m_StartAt)
                {
                    m_Mark = now;
                    return;
                }
                double from = Math.Max(m_Mark, m_StartAt);
                m_Position += Math.Max(0.0, now - from) * Math.Abs(m_Pitch);
                if (m_Clip == null || (!loop && m_Position >= m_Clip.length))
                {
                    m_Playing = false;
                    m_Position = 0.0;
                }
            }
            m_Mark = now;
            m_OneShotEnds.RemoveAll(end => end <= now);
        }

        public bool isPlaying
        {
            get
            {
                Settle();
                return (m_Playing && !m_Paused) || m_OneShotEnds.Count > 0;
            }
        }

        /// <summary>Seconds into the clip (wrapped for a looping clip).</summary>
        public float time
        {
            get
            {
                Settle();
                if (m_Clip == null || m_Clip.length <= 0f)
                {
                    return 0f;
                }
                return (float)(m_Position % m_Clip.length);
            }
            set
            {
                Settle();
                float len = m_Clip != null ? m_Clip.length : 0f;
                m_Position = Math.Max(0f, len > 0f ? Math.Min(value, len) : 0f);
            }
        }

        public int timeSamples
        {
            get { return m_Clip != null ? (int)(time * m_Clip.frequency) : 0; }
            set { time = m_Clip != null && m_Clip.frequency > 0 ? (float)value / m_Clip.frequency : 0f; }
        }

        public void Play()
        {
            PlayAt(0.0);
        }

        /// <summary>Unity's obsolete form: the delay is in samples at 44.1 kHz.</summary>
        public void Play(ulong delay)
        {
            PlayAt(delay / 44100.0);
        }

        private void PlayAt(double delay)
        {
            if (m_Clip == null)
            {
                return;
            }
            double now = Now;
            m_Playing = true;
            m_Paused = false;
            m_Position = 0.0;
            m_Mark = now;
            m_StartAt = now + delay;
        }

        public void Stop()
        {
            Stop(true);
        }

        public void Stop(bool stopOneShots)
        {
            m_Playing = false;
            m_Paused = false;
            m_Position = 0.0;
            if (stopOneShots)
            {
                m_OneShotEnds.Clear();
            }
        }

        public void Pause()
        {
            Settle();
            if (m_Playing)
            {
                m_Paused = true;
            }
        }

        public void PlayOneShot(AudioClip clip)
        {
            PlayOneShot(clip, 1f);
        }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null)
            {
                return;
            }
            Settle();
            float rate = Math.Abs(m_Pitch);
            if (rate <= 0f)
            {
                return;
            }
            m_OneShotEnds.Add(Now + clip.length / rate);
        }

        // A source with playOnAwake starts when it becomes live, like Unity's play-on-enable.
        internal override void OnAttached()
        {
            base.OnAttached();
            StartOnAwake();
        }

        internal override void OnEnabledChanged()
        {
            base.OnEnabledChanged();
            if (enabled)
            {
                StartOnAwake();
            }
        }

        private void StartOnAwake()
        {
            if (playOnAwake && m_Clip != null && !m_Playing && gameObject != null && !gameObject.IsPrefabAsset && gameObject.activeInHierarchy && enabled)
            {
                Play();
            }
        }
    }
}
