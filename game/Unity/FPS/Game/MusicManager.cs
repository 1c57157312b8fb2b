/*
 * Plays an array of audio sources as a looping playlist. Start clamps the stored index into range
 * and plays that source. Each frame, Update moves to the next source once the current one has
 * stopped or is missing. Playing a source stops any other source in the list that is still
 * playing.
 */
using UnityEngine;

namespace Unity.FPS.Game
{
    /// <summary>Plays the songs one after another, looping over the list.</summary>
    public class MusicManager : MonoBehaviour
    {
        public AudioSource[] songs;
        /// <summary>Index into songs of the one playing.</summary>
        public int currentSong;

        private void Start()
        {
            if (songs == null || songs.Length == 0)
                return;

            currentSong = Mathf.Clamp(currentSong, 0, songs.Length - 1);
            PlayCurrent();
        }

        private void Update()
        {
            if (songs == null || songs.Length == 0)
                return;

            AudioSource song = songs[currentSong];
            if (song != null && song.isPlaying)
                return;

            // With three songs and index 2, (2 + 1) % 3 gives 0, so the list wraps back to the
            // first song. A null entry makes PlayCurrent return without playing, so that entry is
            // skipped on the next frame.
            currentSong = (currentSong + 1) % songs.Length;
            PlayCurrent();
        }

        private void PlayCurrent()
        {
            AudioSource song = songs[currentSong];
            if (song == null)
                return;

            for (int i = 0; i < songs.Length; i++)
            {
                if (i != currentSong && songs[i] != null && songs[i].isPlaying)
                    songs[i].Stop();
            }

            song.Play();
        }
    }
}
