using UnityEngine;

namespace Unity.FPS.Game
{
    /// <summary>A player (possibly the local one) eliminated another.</summary>
    public class PlayerKillEvent : GameEvent
    {
        public string KillerName;
        public string VictimName;
        /// <summary>
        /// Both local flags can be false when the kill is between two remote players.
        /// </summary>
        public bool KillerIsLocal;
        public bool VictimIsLocal;
        /// <summary>Team identity; -1 when unknown.</summary>
        public int KillerTeam = -1;
        /// <summary>
        /// Uses the same -1 unknown convention as KillerTeam.
        /// </summary>
        public int VictimTeam = -1;
        /// <summary>Display name of the weapon used.</summary>
        public string WeaponName;
        public Sprite WeaponIcon;
    }
}
