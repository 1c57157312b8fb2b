/*
 * Shows the name of the current music track in a text label and updates it when the MusicManager
 * switches songs. The last seen song index is compared with currentSong every frame, so the text
 * is rebuilt only when the track changes.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using Unity.FPS.Game;

namespace Unity.FPS.UI
{
    public class SongDisplayManager : MonoBehaviour
    {

        public TextMeshProUGUI musicDisplay;
        public MusicManager musicManager;
        public int compareSongValue;
        public float songDisplayTime = 3f;
        /// <summary>
        /// Alpha of the label color; as a byte it can only hold 0 to 255.
        /// </summary>
        public byte songDisplayOpacity = 225;
        public bool isDisplayed;

        // Start is called before the first frame update
        void Start()
        {
            compareSongValue = musicManager.currentSong;
            // currentSong is used directly as an index into songs, so it must be a valid position
            // in that array.
            musicDisplay.text = "Current song: " + musicManager.songs[compareSongValue].clip.name;
            musicDisplay.color = new Color32(225, 225, 225, songDisplayOpacity);
        }

        // Update is called once per frame
        void Update()
        {

            if (compareSongValue != musicManager.currentSong)
            {
                compareSongValue = musicManager.currentSong;
                musicDisplay.text = "Current song: " + musicManager.songs[compareSongValue].clip.name;
            }

            // The alpha drops by 1 only on a frame whose delta time is above 10 seconds.
            if (Time.deltaTime > 10f)
            {
                songDisplayOpacity -= 1;
            }
            // The color is reapplied every frame, so any change to songDisplayOpacity shows at
            // once.
            musicDisplay.color = new Color32(225, 225, 225, songDisplayOpacity);

        }
    }
}
