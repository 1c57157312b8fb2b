using UnityEngine;

namespace Unity.FPS.Game
{
    /// <summary>Plays the songs one after another, looping over the list.</summary>
    public class MusicManager : MonoBehaviour
    {
        public AudioSource[] songs;
        /// <summary>Index into songs of the one playing.</summary>
        public int currentSong;

        private float m_SongEndsAt;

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
            // Unscaled time keeps the music going while the game is paused.
            if (song != null && (song.isPlaying || Time.unscaledTime < m_SongEndsAt))
                return;

            currentSong = (currentSong + 1) % songs.Length;
            PlayCurrent();
        }

        private void PlayCurrent()
        {
            AudioSource song = songs[currentSong];
            float length = song != null && song.clip != null ? song.clip.length : 0f;
            // At least a second per song, so a list of empty clips does not skip every frame.
            m_SongEndsAt = Time.unscaledTime + Mathf.Max(1f, length);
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
