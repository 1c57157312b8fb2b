using UnityEngine;

namespace Unity.FPS.Game
{
    /// <summary>Keeps which GameObject is the local player, for actor lookups.</summary>
    public class ActorsManager : MonoBehaviour
    {
        public GameObject Player { get; private set; }

        public void SetPlayer(GameObject player)
        {
            Player = player;
        }
    }
}
