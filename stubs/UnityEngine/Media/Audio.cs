// Stand-in for Unity's AudioSource, AudioClip, AudioListener and UnityEngine.Audio's AudioMixerGroup (see README): playback is tracked on the simulated clock, no sound is made.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine.Audio
{
    /// <summary>
    /// Holds nothing in this stub, unlike Unity's AudioMixerGroup, which also reports the mixer it
    /// belongs to through audioMixer.
    /// </summary>
    public class AudioMixerGroup : Object
    {
    }
}

namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic = 0,
        Linear = 1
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

        /// <summary>
        /// The stream argument is ignored here, so every clip keeps all of its samples in memory,
        /// unlike Unity, where a clip made with stream set to true is streamed.
        /// </summary>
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

    public sealed class AudioListener : Behaviour
    {
        private static float s_Volume = 1f;

        /// <summary>Master volume, clamped to 0..1.</summary>
        public static float volume
        {
            get { return s_Volume; }
            set { s_Volume = Mathf.Clamp01(value); }
        }
    }

    /// <summary>
    /// Play position advances on the unscaled clock by |pitch| per second; a non-looping clip stops
    /// when its length has passed. One-shots count toward isPlaying until they end.
    /// </summary>
    public sealed class AudioSource : Behaviour
    {
        [SerializeField] private AudioClip m_Clip;
        [SerializeField] private float m_Volume = 1f;
        [SerializeField] private float m_Pitch = 1f;
        private bool m_Playing;
        private double m_Position;
        private double m_Mark;
        private double m_StartAt;
        private readonly List<double> m_OneShotEnds = new List<double>();

        public bool loop;
        public bool playOnAwake = true;
        public float spatialBlend;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public AudioRolloffMode rolloffMode = AudioRolloffMode.Logarithmic;
        public float dopplerLevel = 1f;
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

        private double Now => Time.unscaledTime;

        // Brings m_Position up to the clock and stops a finished, non-looping clip.
        private void Settle()
        {
            double now = Now;
            if (m_Playing)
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
                return m_Playing || m_OneShotEnds.Count > 0;
            }
        }

        public void Play()
        {
            if (m_Clip == null)
            {
                return;
            }
            double now = Now;
            m_Playing = true;
            m_Position = 0.0;
            m_Mark = now;
            m_StartAt = now;
        }

        public void Stop()
        {
            Stop(true);
        }

        public void Stop(bool stopOneShots)
        {
            m_Playing = false;
            m_Position = 0.0;
            if (stopOneShots)
            {
                m_OneShotEnds.Clear();
            }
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
