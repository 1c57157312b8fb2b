using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace Unity.FPS.Game
{
    /// <summary>
    /// Master volume, mixer groups and a pool of one-shot sound-effect sources. A pooled source
    /// plays its clip once and is handed back by its <see cref="SfxReturnMarker"/>.
    /// </summary>
    public static class AudioUtility
    {
        public enum AudioGroups
        {
            Ball
        }

        private static readonly Stack<AudioSource> s_FreeSfx = new Stack<AudioSource>(16);
        private static Transform s_Root;

        /// <summary>0 is silent and 1 full volume; the value is clamped to that range.</summary>
        public static void SetMasterVolume(float value)
        {
            AudioListener.volume = Mathf.Clamp01(value);
        }

        /// <summary>
        /// Mixer groups are optional assets at Resources/AudioMixerGroups/&lt;group&gt;. Null means
        /// none is there, and callers then play on the default output.
        /// </summary>
        public static AudioMixerGroup GetAudioGroup(AudioGroups group)
        {
            return Resources.Load<AudioMixerGroup>("AudioMixerGroups/" + group);
        }

        /// <summary>
        /// Plays clip once at position from a pooled source; the source goes back to the pool when
        /// the clip has ended.
        /// </summary>
        public static void CreateSFX(AudioClip clip, Vector3 position, float spatialBlend, float rolloffDistanceMin = 1f)
        {
            if (clip == null)
                return;

            AudioSource source = null;
            // Sources destroyed with their scene or by hand come back as null and are skipped.
            while (s_FreeSfx.Count > 0 && source == null)
                source = s_FreeSfx.Pop();

            if (source == null)
            {
                var go = new GameObject("SFX");
                go.transform.SetParent(Root, false);
                source = go.AddComponent<AudioSource>();
                source.playOnAwake = false;
                go.AddComponent<SfxReturnMarker>();
            }

            source.gameObject.SetActive(true);
            source.transform.position = position;
            source.clip = clip;
            source.spatialBlend = spatialBlend;
            source.minDistance = rolloffDistanceMin;
            source.Play();

            // A small margin lets the last samples play out before the source is reused.
            source.GetComponent<SfxReturnMarker>().Schedule(source, clip.length + 0.1f);
        }

        /// <summary>Stops a pooled source and parks it for the next CreateSFX.</summary>
        public static void ReturnSfx(AudioSource source)
        {
            if (source == null || s_FreeSfx.Contains(source))
                return;

            source.Stop();
            source.clip = null;
            source.gameObject.SetActive(false);
            s_FreeSfx.Push(source);
        }

        private static Transform Root
        {
            get
            {
                if (s_Root == null)
                {
                    // Kept across scene loads so pooled sources are not destroyed mid-play.
                    var rootGo = new GameObject("SfxPool");
                    Object.DontDestroyOnLoad(rootGo);
                    s_Root = rootGo.transform;
                }

                return s_Root;
            }
        }
    }
}
