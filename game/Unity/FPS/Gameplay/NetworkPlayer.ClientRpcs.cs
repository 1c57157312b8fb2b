/*
 * Handles the RPCs of a networked player. Server-to-client calls drive shot effects, the kill
 * feed, death, lobby pose and lobby mode, and the switch to match presentation. Client-to-server
 * calls carry damage requests, match party id claims and the ready toggle. Replay clips arrive
 * either whole or in chunks. Chunks fill one static buffer that TargetReplayClipBegin must
 * allocate first. Lobby changes write m_PartyLobbyMode, and where the server runs, the synced
 * _partyLobby, then call ApplyOwnership to refresh presentation.
 */
using FishNet.Component.Transforming;
using FishNet.Connection;
using FishNet.Object;
using Unity.FPS.Game;
using UnityEngine;

namespace Unity.FPS.Gameplay
{
    public partial class NetworkPlayer : NetworkBehaviour
    {
        [ObserversRpc(ExcludeOwner = true)]
        void ObserversShootFx(int weaponIndex)
        {
            // Only a plain remote observer plays the effect; the owner, a locally simulated copy
            // and any instance with the server running return here.
            if (IsOwner || IsLocallySimulated || IsServerStarted)
            {
                return;
            }

            // A negative index leaves the remote weapon as it is; otherwise the weapon is applied
            // before one is chosen to show.
            if (weaponIndex >= 0)
            {
                ApplyRemoteWeapon(weaponIndex);
            }

            if (m_Weapons == null)
            {
                m_Weapons = GetComponent<PlayerWeaponsManager>();
            }

            // Falls back to the first spawned weapon when none is active; with neither, no effect
            // plays.
            WeaponController weapon = m_Weapons != null ? m_Weapons.GetActiveWeapon() : null;
            if (weapon == null)
                weapon = m_Weapons != null ? m_Weapons.GetFirstSpawnedWeapon() : null;
            if (weapon == null)
                return;

            // The weapon is activated first so its effects can play even if its object was
            // inactive.
            weapon.gameObject.SetActive(true);
            weapon.PlayRemoteShotEffects();
        }

        [ServerRpc]
        void ServerRequestDamage(NetworkPlayer victim, float damage)
        {
            if (victim == null || !victim.IsSpawned)
            {
                return;
            }

            // Damage is never applied from this request; a spawned victim only leads to the
            // request being recorded as suspicious.
            RecordSuspicion("client damage request");
        }

        [ObserversRpc(ExcludeServer = true)]
        void ObserversKillFeed(string killerName, string victimName)
        {
            NetworkPlayer killerPlayer = null;
            // The killer is matched by display name, and this object is the victim. The loop stops
            // at the first match on another team, otherwise it keeps the last same-team match;
            // with a teammate and an enemy both named "A", the enemy is chosen.
            for (int i = 0; i < ActivePlayers.Count; i++)
            {
                NetworkPlayer p = ActivePlayers[i];
                if (p == null || p == this || !p.IsSpawned || p.DisplayName != killerName) continue;
                killerPlayer = p;
                if (p.Team != Team)
                {
                    break;
                }
            }

            NetworkPlayer localPlayer = FindLocalHumanPlayer();

            WeaponController killerWeapon = null;
            if (killerPlayer != null)
            {
                PlayerWeaponsManager killerWeapons = killerPlayer.GetComponent<PlayerWeaponsManager>();
                killerWeapon = killerWeapons != null ? killerWeapons.GetActiveWeapon() : null;
            }

            PlayerKillEvent evt = Events.PlayerKillEvent;
            evt.KillerName = killerName;
            evt.VictimName = victimName;
            // A team of -1 means the killer was not found, or the victim has no assigned team.
            evt.KillerTeam = killerPlayer != null ? (int)killerPlayer.Team : -1;
            evt.VictimTeam = HasAssignedTeam ? (int)Team : -1;
            evt.KillerIsLocal = killerPlayer != null && killerPlayer == localPlayer;
            evt.VictimIsLocal = this == localPlayer;
            evt.WeaponName = killerWeapon != null ? killerWeapon.WeaponName : null;
            evt.WeaponIcon = killerWeapon != null ? killerWeapon.WeaponIcon : null;
            EventManager.Broadcast(evt);
        }

        [ObserversRpc]
        void ObserversDeathFx(float respawnSeconds)
        {
            // The respawn countdown is stored and the character marked dead before ApplyOwnership
            // refreshes presentation.
            m_RespawnRemaining = respawnSeconds;
            if (m_Character != null) m_Character.MarkDeadFromArena();
            ApplyOwnership();
        }

        /// <summary>
        /// BufferLast replays the latest pose to clients that join later.
        /// </summary>
        [ObserversRpc(BufferLast = true, ExcludeServer = true)]
        void ObserversSetLobbyPose(Vector3 pos, Quaternion rot)
        {
            ApplyLobbyPoseLocal(pos, rot);
        }

        [TargetRpc]
        void TargetApplyLobbyState(NetworkConnection conn, Vector3 pos, Quaternion rot, bool inLobby)
        {
            // Once the match has started, only a state that puts the player in the lobby is
            // applied.
            if (PartySession.MatchStarted && !inLobby)
                return;

            m_PartyLobbyMode = inLobby || _partyLobby.Value;
            // A position within 0.01 units of the origin (squared magnitude 0.0001 or less) counts
            // as no pose unless inLobby is set; the body is then ensured instead.
            if (pos.sqrMagnitude > 0.0001f || inLobby)
            {
                ApplyLobbyPoseLocal(pos, rot);
            }
            else if (m_AnimDriver != null)
            {
                m_AnimDriver.EnsureBody();
                ApplyOwnership();
            }
        }

        [TargetRpc]
        void TargetReplayClipBegin(NetworkConnection conn, int totalBytes, int totalChunks)
        {
            // Totals that are empty or above 524288 bytes clear the buffer, so any chunks that
            // follow are ignored.
            if (totalBytes <= 0 || totalBytes > 524288 || totalChunks <= 0)
            {
                s_ReplayAssemble = null;
                return;
            }

            s_ReplayAssemble = new byte[totalBytes];
            s_ReplayAssembleExpected = totalBytes;
            s_ReplayChunksRemaining = totalChunks;
        }

        [TargetRpc]
        void TargetReplayClipChunk(NetworkConnection conn, int chunkIndex, byte[] chunk)
        {
            if (s_ReplayAssemble == null || chunk == null || chunk.Length == 0)
                return;

            // Chunks sit at a fixed 8192-byte stride, so chunk 3 writes at offset 24576. A chunk
            // that would fall outside the buffer is dropped and not counted.
            int offset = chunkIndex * 8192;
            if (offset < 0 || offset + chunk.Length > s_ReplayAssemble.Length)
                return;

            System.Buffer.BlockCopy(chunk, 0, s_ReplayAssemble, offset, chunk.Length);
            // Each accepted arrival counts, so a repeated index also lowers the remaining count.
            s_ReplayChunksRemaining = Mathf.Max(0, s_ReplayChunksRemaining - 1);
            if (s_ReplayChunksRemaining > 0)
                return;

            // The static buffer is cleared before import so the next clip starts from a fresh
            // Begin.
            byte[] full = s_ReplayAssemble;
            s_ReplayAssemble = null;
            ImportReplayClip(full);
        }

        [TargetRpc]
        void TargetReplayClip(NetworkConnection conn, byte[] payload)
        {
            ImportReplayClip(payload);
        }

        [TargetRpc]
        void TargetJoinMatchmakingLobby(NetworkConnection conn, ulong lobbyId, ulong matchPartyId)
        {
            // Zero means no party id, and any previous IncomingMatchPartyId is kept.
            if (matchPartyId != 0)
                PartySession.IncomingMatchPartyId = matchPartyId;
            PartySession.RequestJoinMatchmakingLobby(lobbyId);
        }

        [ServerRpc]
        public void Cmd_ClaimMatchPartyId(ulong partyId)
        {
            if (!RpcAllowed(RpcKind.Identity))
                return;

            if (IsBot || partyId == 0)
            {
                return;
            }

            // Claims are accepted only while a matchmaking search is running and before the match
            // starts.
            if (PartySession.MatchStarted || !PartySession.MatchmakingSearchActive)
                return;

            ServerSetMatchPartyId(partyId);
        }

        [ObserversRpc(BufferLast = true, ExcludeOwner = true)]
        void ObserversReplayClip(byte[] payload)
        {
            ImportReplayClip(payload);
        }

        [ObserversRpc(BufferLast = true, ExcludeServer = true)]
        void ObserversForceMatchPresentation()
        {
            // A practice session does not mark the party match as started.
            if (!PracticeSession.IsActive)
                PartySession.MarkMatchStarted();
            m_PartyLobbyMode = false;
            ArenaCameraUtil.DisableLobbyAndSpectatorCameras(transform);
            ApplyOwnership();
            EnsureArenaWeapons();
            EnsureOwnerMatchPresentation();
        }

        [ObserversRpc(BufferLast = true, ExcludeServer = true)]
        void ObserversSetPartyLobby(bool lobby)
        {
            m_PartyLobbyMode = lobby;
            // The synced value can only be written where the server is running.
            if (IsServerStarted)
                _partyLobby.Value = lobby;
            SetNetworkTransformLobbyMode(lobby);
            if (!lobby)
            {
                ArenaCameraUtil.DisableLobbyAndSpectatorCameras(transform);
            }
            ApplyOwnership();
            // On leaving the lobby, a transform send is forced so observers get the current
            // position.
            if (!lobby)
            {
                ForceNetworkTransformSend();
            }
        }

        [ObserversRpc(ExcludeServer = true)]
        void ObserversResendTransform()
        {
            // Only the owner resends; Teleport runs before ForceSend.
            if (!IsOwner)
                return;
            NetworkTransform nt = GetComponent<NetworkTransform>();
            if (nt == null)
                return;
            nt.Teleport();
            nt.ForceSend();
        }

        [ServerRpc]
        public void Cmd_ReadyUp()
        {
            if (!RpcAllowed(RpcKind.Ready))
                return;

            // Any of the three lobby flags allows the call. Each call flips the ready state, so
            // two calls restore it.
            if (!_partyLobby.Value && !m_PartyLobbyMode && !PartySession.IsActive)
            {
                Debug.LogWarning("[Party] Cmd_ReadyUp ignored — not in party lobby.");
                return;
            }

            m_PartyLobbyMode = true;
            _partyLobby.Value = true;
            _isReady.Value = !_isReady.Value;
            Debug.Log($"[Party] Cmd_ReadyUp -> ready={_isReady.Value} for {DisplayName}");
        }
    }
}
