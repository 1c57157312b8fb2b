/*
 * Subscribes to PlayerKillEvent through EventManager while enabled and, for each kill,
 * instantiates a KillNotificationPrefab row under this transform holding the killer and victim
 * names.
 */
using Unity.FPS.Game;
using UnityEngine;

namespace Unity.FPS.UI
{
    /// <summary>
    /// Adds a <see cref="KillNotification"/> row under this object for every kill.
    /// </summary>
    public class KillFeed : MonoBehaviour
    {
        [Tooltip("Row prefab (Player1 / Player2 texts)")]
        public KillNotification KillNotificationPrefab;

        private void OnEnable()
        {
            EventManager.AddListener<PlayerKillEvent>(OnPlayerKill);
        }

        private void OnDisable()
        {
            // Pairs with OnEnable so that a disabled feed stops adding rows.
            EventManager.RemoveListener<PlayerKillEvent>(OnPlayerKill);
        }

        private void OnPlayerKill(PlayerKillEvent evt)
        {
            Instantiate(KillNotificationPrefab, transform).Initialize(evt.KillerName, evt.VictimName);
        }
    }
}
