/*
 * Keeps server-side spectator admissions and a bridge to verified player identities.
 * SpectatorRoster admits a connection when the caller vouches for a verified grant, the clamped
 * capacity has room, and neither the connection id nor the account is present yet.
 * VerifiedServerPlayer checks its identity fields when constructed. VerifiedServerPlayers looks
 * players up through an assignable Resolve delegate that is cleared at subsystem registration.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.FPS.Gameplay
{
    /// <summary>Server-owned capped admission list. Never derive this from a client claim.</summary>
    public sealed class SpectatorRoster
    {
        readonly int capacity;
        readonly Dictionary<int, string> connections = new Dictionary<int, string>();

        /// <summary>
        /// Capacity is clamped to the range 0 to 8; for example, 12 becomes 8, and -3 becomes 0,
        /// which admits nobody.
        /// </summary>
        public SpectatorRoster(int capacity = 2) => this.capacity = Math.Max(0, Math.Min(8, capacity));
        public bool TryAdmitVerified(int connection, string account, bool serverVerifiedGrant)
        {
            // An account that is already admitted is refused even on a new connection, so one
            // account holds at most one spectator slot.
            if (!serverVerifiedGrant || connection < 0 || string.IsNullOrWhiteSpace(account) || connections.Count >= capacity ||
                connections.ContainsKey(connection) || connections.ContainsValue(account)) return false;
            connections.Add(connection, account); return true;
        }
        public bool IsSpectator(int connection) => connections.ContainsKey(connection);
        /// <summary>
        /// Dictionary.Remove returns false for an unknown connection instead of throwing, so a
        /// repeated disconnect is harmless.
        /// </summary>
        public void Disconnect(int connection) => connections.Remove(connection);
        public int Count => connections.Count;
    }

    public readonly struct VerifiedServerPlayer
    {
        public readonly ulong SteamId;
        public readonly string DisplayName;
        public readonly int Team;
        public readonly int Slot;

        public VerifiedServerPlayer(ulong steamId, string displayName, int team, int slot)
        {
            // DisplayName is not checked, and default(VerifiedServerPlayer) skips this constructor
            // entirely, giving SteamId 0.
            if (steamId == 0 || team < 0 || team > 1 || slot < 0 || slot > 2) throw new ArgumentException("Invalid verified server player.");
            SteamId = steamId; DisplayName = displayName; Team = team; Slot = slot;
        }
    }

    /// <summary>Dedicated process bridge. Match rules stay server-owned and independent of transport.</summary>
    public static class VerifiedServerPlayers
    {
        /// <summary>
        /// The private getter lets outside code assign a resolver but not read it back.
        /// </summary>
        public static Func<int, VerifiedServerPlayer?> Resolve { private get; set; }
        public static bool Required => Resolve != null;
        public static bool TryGet(int connectionId, out VerifiedServerPlayer player)
        {
            VerifiedServerPlayer? value = Resolve?.Invoke(connectionId);
            // When no resolver is set or it returns null, player becomes the default value, with
            // SteamId, Team and Slot all 0, and false is returned.
            player = value.GetValueOrDefault(); return value.HasValue;
        }

        /// <summary>
        /// Running at SubsystemRegistration clears the static resolver before scenes load, so a
        /// resolver from an earlier play session does not persist when domain reload is turned off.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset() => Resolve = null;
    }
}
