/*
 * Handles the server-side match setup for a NetworkPlayer: assigning teams and spawn slots,
 * restoring identity and rejoin state, and counting per-match stats. It also switches replay
 * presentation on and off and provides teleport and knockback helpers. Team choice either copies a
 * verified record or counts the humans already on each team (plus disconnected roster
 * reservations) and picks the smaller team. FindFreeSpawnSlot then picks the lowest slot that is
 * neither taken nor reserved. Spawn positions come from named scene objects and are dropped onto
 * the floor with a raycast. ApplyTeleportLocal moves the body while the CharacterController is
 * off, and ForceNetworkTransformSend pushes the result out.
 */
using System.Collections;
using System.Collections.Generic;
using FishNet.Component.Transforming;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using Unity.FPS.Game;
using UnityEngine;

namespace Unity.FPS.Gameplay
{
    public partial class NetworkPlayer : NetworkBehaviour
    {
        /// <summary>Server-only: deterministic balanced team split after party mode ends.</summary>
        public static void ServerBalanceAllTeams()
        {
            // On a client this does nothing; team balancing only runs where the server is started.
            if (!FishNet.InstanceFinder.IsServerStarted)
            {
                return;
            }

            // In verified mode, each owner's team and slot are copied from its verified record and
            // no balancing runs. Players without a record, and bots, are left as they are.
            if (VerifiedServerPlayers.Required)
            {
                foreach (NetworkPlayer player in ActivePlayers)
                {
                    if (player == null || !player.IsSpawned || player.IsBot || player.Owner == null ||
                        !VerifiedServerPlayers.TryGet(player.Owner.ClientId, out var verifiedPlayer))
                    {
                        continue;
                    }

                    player.ServerAssignTeamAndSlot(verifiedPlayer.Team, verifiedPlayer.Slot);
                }

                return;
            }

            // Roster only — must run FindFreeSpawnSlot on the full server pool (client pools are incomplete).
            List<NetworkPlayer> humans = new List<NetworkPlayer>();
            IReadOnlyList<NetworkPlayer> pool = ActivePlayers;
            for (int i = 0; i < pool.Count; i++)
            {
                NetworkPlayer player = pool[i];
                // Players still in party lobby mode are left out, so only humans already out of
                // the lobby are balanced.
                if (player == null || !player.IsSpawned || player.IsBot || player.IsPartyLobbyMode)
                {
                    continue;
                }

                humans.Add(player);
            }

            if (humans.Count == 0)
            {
                return;
            }

            List<NetworkPlayer> unknown = new List<NetworkPlayer>();
            int teamACount = 0;
            int teamBCount = 0;

            for (int i = 0; i < humans.Count; i++)
            {
                NetworkPlayer player = humans[i];
                ulong id = player.SteamIdValue;
                // A nonzero id with a persistent roster entry keeps its recorded team and slot.
                // These players still count toward team sizes, so the unknown players are placed
                // around them. Any team value other than Red counts toward B.
                if (id != 0 && MatchRosterState.TryGetPersistent(id, out MatchRosterState.Entry entry))
                {
                    player.ServerAssignTeamAndSlot(entry);
                    if (entry.Team == (int)ArenaTeam.Red)
                    {
                        teamACount++;
                    }
                    else
                    {
                        teamBCount++;
                    }

                    continue;
                }

                unknown.Add(player);
            }

            if (unknown.Count == 0)
            {
                return;
            }

            // Unknown players are grouped by party token. Without a party id, the player's own id
            // is the token, or ClientId + 1 when that id is zero. The +1 keeps client 0 from
            // producing the empty token 0, so each solo player becomes a one-member group.
            Dictionary<ulong, List<NetworkPlayer>> byToken = new Dictionary<ulong, List<NetworkPlayer>>();
            for (int i = 0; i < unknown.Count; i++)
            {
                NetworkPlayer player = unknown[i];
                ulong token = player.MatchPartyId;
                if (token == 0)
                {
                    token = player.SteamIdValue != 0 ? player.SteamIdValue : (ulong)player.Owner.ClientId + 1UL;
                }

                if (!byToken.TryGetValue(token, out List<NetworkPlayer> group))
                {
                    group = new List<NetworkPlayer>();
                    byToken[token] = group;
                }

                group.Add(player);
            }

            List<List<NetworkPlayer>> bundles = new List<List<NetworkPlayer>>(byToken.Values);
            // Larger groups are placed first, while the teams still have room for them. Groups of
            // equal size are ordered by their first member's party id.
            bundles.Sort((a, b) =>
            {
                int bySize = b.Count.CompareTo(a.Count);
                if (bySize != 0)
                {
                    return bySize;
                }

                return a[0].MatchPartyId.CompareTo(b[0].MatchPartyId);
            });

            // The floor of 1 keeps the room checks usable when the configured team size is zero or
            // negative.
            int teamSize = Mathf.Max(1, CustomMatchSettings.TeamSize);
            for (int b = 0; b < bundles.Count; b++)
            {
                List<NetworkPlayer> group = bundles[b];
                int targetTeam;

                // Keep party together when a team has room; otherwise place fewest humans first.
                if (teamACount + group.Count <= teamSize && teamACount <= teamBCount)
                {
                    targetTeam = (int)ArenaTeam.Red;
                }
                else if (teamBCount + group.Count <= teamSize)
                {
                    targetTeam = (int)ArenaTeam.Blue;
                }
                else if (teamACount + group.Count <= teamSize)
                {
                    targetTeam = (int)ArenaTeam.Red;
                }
                else
                {
                    targetTeam = teamACount <= teamBCount ? (int)ArenaTeam.Red : (int)ArenaTeam.Blue;
                }

                // Counts rise per member rather than per group, so later groups see the sizes that
                // include earlier placements.
                for (int i = 0; i < group.Count; i++)
                {
                    NetworkPlayer player = group[i];
                    int slot = FindFreeSpawnSlot((ArenaTeam)targetTeam, player);
                    player.ServerAssignTeamAndSlot(targetTeam, slot);
                    if (targetTeam == (int)ArenaTeam.Red)
                    {
                        teamACount++;
                    }
                    else
                    {
                        teamBCount++;
                    }
                }
            }
        }

        /// <summary>
        /// Server-only: assign team + slot when entering matchmaking.
        /// Party lobby fixes both before toggle; queue joins pick the smaller team first.
        /// </summary>
        void AssignTeamForMatch()
        {
            // Clients and bots never pick a team here.
            if (!IsServerStarted || IsBot)
            {
                return;
            }

            // A player with no verified record keeps whatever team and slot it already had.
            if (VerifiedServerPlayers.Required)
            {
                if (Owner != null && VerifiedServerPlayers.TryGet(Owner.ClientId, out var verifiedPlayer))
                {
                    ServerAssignTeamAndSlot(verifiedPlayer.Team, verifiedPlayer.Slot);
                }

                return;
            }

            int teamA = 0;
            int teamB = 0;

            // This counts the other humans that already hold a team, excluding this player itself
            // and anyone still in the party lobby.
            foreach (NetworkPlayer player in ActivePlayers)
            {
                if (player == this || player == null || !player.IsSpawned || player.IsBot ||
                    player.IsPartyLobbyMode || !player.HasAssignedTeam)
                {
                    continue;
                }

                if (player.Team == ArenaTeam.Red)
                {
                    teamA++;
                }
                else
                {
                    teamB++;
                }
            }

            // Disconnected roster entries keep their team places. Example: Red has 2 present; Blue
            // has 1 present plus 2 disconnected. That gives A=2, B=3, so the newcomer goes Red.
            foreach (MatchRosterState.Entry reserved in MatchRosterState.Disconnected)
            {
                if (reserved.Team == (int)ArenaTeam.Red)
                {
                    teamA++;
                }
                else
                {
                    teamB++;
                }
            }

            // On equal counts the player goes Red.
            _team.Value = teamA <= teamB ? (int)ArenaTeam.Red : (int)ArenaTeam.Blue;

            // The slot is chosen after the team is written, and this player is excluded so its own
            // previous slot does not block it. The slot is stored both locally and in the synced
            // field.
            int slot = FindFreeSpawnSlot((ArenaTeam)_team.Value, this);
            m_SpawnSlot = slot;
            _spawnSlot.Value = slot;

            Actor actor = GetComponent<Actor>();
            if (actor != null)
            {
                // Actor affiliation is the team value offset by one.
                actor.Affiliation = _team.Value + 1;
            }
        }

        /// <summary>
        /// Give queued clients a frame to receive move-to-game RPCs, then ownership.
        /// Fixes spectator cameras: remote avatars must stop owning their camera.
        /// </summary>
        IEnumerator EnterMatchFromPartyNextFrame()
        {
            // Two frames: strip lobby listeners before role/ownership RPCs enable match listener (fixes match damage SFX).
            yield return null;
            yield return null;

            // After the waits, the lobby and spectator cameras are turned off and the player is
            // moved to its team spawn with clients notified. The NetworkTransform is re-enabled
            // before the forced send so the new position goes out. Only then are observers told to
            // leave lobby mode and switch to match presentation.
            ArenaCameraUtil.DisableLobbyAndSpectatorCameras(transform);
            TeleportToTeamSpawn(notifyClients: true);

            NetworkTransform networkTransform = GetComponent<NetworkTransform>();
            if (networkTransform != null)
            {
                networkTransform.enabled = true;
            }

            ForceNetworkTransformSend();
            ObserversSetPartyLobby(false);
            ObserversForceMatchPresentation();
        }

        void SetNetworkTransformLobbyMode(bool lobby)
        {
            NetworkTransform networkTransform = GetComponent<NetworkTransform>();
            if (networkTransform == null)
            {
                return;
            }

            // Entering lobby mode turns off all three sync axes before disabling the component.
            // Leaving it enables the component first and then turns the axes back on, so each
            // direction mirrors the other.
            if (lobby)
            {
                networkTransform.SetSynchronizePosition(false);
                networkTransform.SetSynchronizeRotation(false);
                networkTransform.SetSynchronizeScale(false);
                networkTransform.enabled = false;
            }
            else
            {
                networkTransform.enabled = true;
                networkTransform.SetSynchronizePosition(true);
                networkTransform.SetSynchronizeRotation(true);
                networkTransform.SetSynchronizeScale(true);
            }
        }

        void ForceNetworkTransformSend()
        {
            NetworkTransform networkTransform = GetComponent<NetworkTransform>();
            if (networkTransform == null)
            {
                return;
            }

            // Only the owner, or a server running without a local client, sends. On a host this
            // means players it does not own are skipped. Teleport is called before ForceSend so
            // the move goes out as a teleport.
            if (IsOwner || (IsServerStarted && !IsClientStarted))
            {
                networkTransform.Teleport();
                networkTransform.ForceSend();
            }
        }

        /// <summary>
        /// Re-broadcast owner transform for late-join lobby clients that received camera-only
        /// packets before a player model existed.
        /// </summary>
        public void ForceLobbyTransformSync()
        {
            // Nothing is sent before the object is spawned.
            if (!IsSpawned)
            {
                return;
            }

            ObserversResendTransform();
        }

        public void ServerApplyRejoinState(MatchRosterState.Entry entry)
        {
            if (!IsServerStarted || IsBot)
            {
                return;
            }

            // A blank or whitespace name keeps the current display name. Otherwise the name is
            // trimmed before it is stored.
            if (!string.IsNullOrWhiteSpace(entry.DisplayName))
            {
                _displayName.Value = entry.DisplayName.Trim();
            }

            ServerAssignTeamAndSlot(entry);
            ForceMatchPresentationFromParty();
        }

        public void ServerRestoreIdentity(string name, ulong steamId)
        {
            if (!IsServerStarted || IsBot)
            {
                return;
            }

            // In verified mode, the name and id passed in are replaced by the verified record. A
            // connection without a record is disconnected immediately.
            if (VerifiedServerPlayers.Required)
            {
                if (Owner == null || !VerifiedServerPlayers.TryGet(Owner.ClientId, out var verifiedPlayer))
                {
                    Owner?.Disconnect(immediately: true);
                    return;
                }

                name = verifiedPlayer.DisplayName;
                steamId = verifiedPlayer.SteamId;
            }

            if (!string.IsNullOrWhiteSpace(name))
            {
                _displayName.Value = name.Trim();
                if (Owner != null && Owner.IsValid)
                {
                    PartySession.RememberDisplayName(Owner.ClientId, name);
                }
            }

            // Outside verified mode, a connection address that parses as a nonzero ulong overrides
            // the id sent by the client. An address that is not a plain number fails the parse,
            // and the sent id stands.
            string remoteAddress = Owner != null ? NetworkManager.TransportManager.Transport.GetConnectionAddress(Owner.ClientId) : null;
            if (!VerifiedServerPlayers.Required && ulong.TryParse(remoteAddress, out ulong remoteSteamId) && remoteSteamId != 0)
            {
                steamId = remoteSteamId;
            }

            // Once an id is set, a different id makes the whole call return. Sending the same id
            // again passes.
            if (_steamId.Value != 0 && _steamId.Value != steamId)
            {
                return;
            }

            // In sessions started from matchmaking, a player whose id is marked abandoned is
            // disconnected.
            if (PartySession.StartedFromMatchmaking && steamId != 0 && MatchRosterState.IsAbandoned(steamId))
            {
                Owner?.Disconnect(immediately: true);
                return;
            }

            _steamId.Value = steamId;

            // Before the match starts, while a search is running, a player without a party id gets
            // a solo token. That token is its id; or ClientId + 1000 when the id is zero; or 1
            // when there is no owner.
            if (!PartySession.MatchStarted && PartySession.MatchmakingSearchActive && _matchPartyId.Value == 0)
            {
                ulong token = steamId != 0
                    ? steamId
                    : (ulong)(Owner != null ? Owner.ClientId + 1000 : 1);
                ServerSetMatchPartyId(token);
            }

            if (!PartySession.MatchStarted)
            {
                return;
            }

            // The guard makes the rejoin-or-join handling and the announcement run only once per
            // player object.
            if (m_IdentityRestored)
            {
                return;
            }

            m_IdentityRestored = true;

            // The bot holding the rejoining player's slot is removed first, which frees the slot
            // before the saved team and slot are applied.
            if (MatchRosterState.TryConsumeRejoin(steamId, out MatchRosterState.Entry rejoin))
            {
                ArenaBotManager.Instance?.RemoveBotInSlot((ArenaTeam)rejoin.Team, rejoin.SpawnSlot);
                ServerApplyRejoinState(rejoin);
                MatchSocialSession.Instance?.Announce(DisplayName + " reconnected");
                ArenaBotManager.Instance?.OnHumanRosterChanged();
                return;
            }

            // Without a pending rejoin, a persistent roster entry is restored. Otherwise a player
            // with no team enters the match. The connected announcement follows in every case.
            if (MatchRosterState.TryGetPersistent(steamId, out MatchRosterState.Entry roster))
            {
                ServerApplyRejoinState(roster);
            }
            else if (!HasAssignedTeam)
            {
                EnterMatchFromParty();
                ArenaBotManager.Instance?.OnHumanRosterChanged();
            }

            MatchSocialSession.Instance?.Announce(DisplayName + " connected");
        }

        public void ServerSetCharacterSetup(string json)
        {
            if (!IsServerStarted)
            {
                return;
            }

            // Null is stored as an empty string, and an unchanged value returns early, so
            // observers only get the RPC when the setup actually changes.
            if (json == null)
            {
                json = string.Empty;
            }

            if (m_CharacterSetupJson == json)
            {
                return;
            }

            m_CharacterSetupJson = json;
            ObserversSetCharacterSetup(json);
        }

        /// <summary>Personal K/D in match (server sets once on kill/death).</summary>
        public void ServerAddKill()
        {
            if (!IsServerStarted)
            {
                return;
            }

            _kills.Value++;
        }

        void RaiseStatFeed(MatchFeedKind kind, int previous, int next, bool asServer)
        {
            // This runs only for the client-side change callback, and only when a counter rose by
            // exactly one. Example: 3 to 4 raises a feed event; a reset from 4 to 0, or a jump
            // from 2 to 4, raises nothing.
            if (asServer || next != previous + 1)
            {
                return;
            }

            // Nothing is raised before the client start time is recorded (it is still negative) or
            // during the two seconds after it.
            if (m_ClientStartedAt < 0f || Time.unscaledTime - m_ClientStartedAt < 2f)
            {
                return;
            }

            if (PracticeSession.IsActive)
            {
                return;
            }

            // The shared event instance from Events is overwritten and broadcast each time. Team
            // is -1 while no team is assigned.
            MatchFeedEvent feedEvent = Events.MatchFeedEvent;
            feedEvent.Kind = kind;
            feedEvent.PlayerName = DisplayName;
            feedEvent.Team = HasAssignedTeam ? (int)Team : -1;
            feedEvent.IsLocal = this == FindLocalHumanPlayer();
            EventManager.Broadcast(feedEvent);
        }

        public void ServerAddAssist()
        {
            // Off the server, this and the other stat adders change nothing.
            if (IsServerStarted)
            {
                _assists.Value++;
            }
        }

        public void ServerAddSave()
        {
            if (IsServerStarted)
            {
                _saves.Value++;
            }
        }

        public void ServerAddGoal()
        {
            if (!IsServerStarted)
            {
                return;
            }

            _goals.Value++;
        }

        public void ServerAddDeath()
        {
            if (!IsServerStarted)
            {
                return;
            }

            _deaths.Value++;
        }

        public void ServerResetMatchStats()
        {
            if (!IsServerStarted)
            {
                return;
            }

            // All five synced counters return to zero, and each change reaches clients as a drop,
            // which RaiseStatFeed ignores.
            _kills.Value = 0;
            _goals.Value = 0;
            _deaths.Value = 0;
            _assists.Value = 0;
            _saves.Value = 0;
        }

        public void SetReplayPresentation(bool replay)
        {
            // The flag is stored first, so any deferred RestoreOwnerWeaponsAfterReplay call sees
            // the current mode.
            m_ReplayPresentation = replay;

            NetworkTransform networkTransform = GetComponent<NetworkTransform>();
            if (networkTransform != null)
            {
                // With the NetworkTransform off, ApplyReplayPose sets the transform directly.
                networkTransform.enabled = !replay;
            }

            if (replay)
            {
                // The first pass disables every camera, including those on inactive children. The
                // rest of the block turns off the listener, controller, character and weapons
                // manager. It then hides the first-person root and shows the full body holding the
                // world-layer weapon.
                Camera[] cameras = GetComponentsInChildren<Camera>(true);
                for (int i = 0; i < cameras.Length; i++)
                {
                    cameras[i].enabled = false;
                }

                ArenaCameraUtil.SetPlayerListenerEnabled(this, false);

                CharacterController characterController = GetComponent<CharacterController>();
                if (characterController != null)
                {
                    characterController.enabled = false;
                }

                if (m_Character != null)
                {
                    m_Character.enabled = false;
                }

                if (m_Weapons != null)
                {
                    m_Weapons.enabled = false;
                }

                if (FirstPersonRoot != null)
                {
                    FirstPersonRoot.gameObject.SetActive(false);
                }

                EnsureRemoteWeaponSocketActive();

                if (m_AnimDriver != null)
                {
                    m_AnimDriver.EnsureBody();
                    m_AnimDriver.SetBodyVisibility(PlayerAnimDriver.BodyVisMode.Full);
                }

                // The weapons manager is looked up again when the field is still null, because the
                // disable step above skipped it.
                if (m_Weapons == null)
                {
                    m_Weapons = GetComponent<PlayerWeaponsManager>();
                }

                m_Weapons?.EnsureInventorySpawned();
                m_Weapons?.SetWeaponCameraOverlayEnabled(false);

                WeaponController weapon = m_Weapons != null ? m_Weapons.GetActiveWeapon() : null;
                if (weapon != null)
                {
                    m_Weapons.ApplyWorldWeaponLayers(weapon);
                    weapon.ShowWeapon(true);
                }

                PlayerHandWeaponAttach handAttach = GetComponent<PlayerHandWeaponAttach>();
                if (handAttach != null)
                {
                    handAttach.QueueRefresh();
                }
            }
            else
            {
                // On leaving replay, ownership is applied again, and the owner gets its
                // first-person weapons back over the next frames.
                ApplyOwnership();
                if (IsOwner)
                {
                    StartCoroutine(RestoreOwnerWeaponsDeferred());
                }
            }
        }

        void RestoreOwnerWeaponsAfterReplay()
        {
            // Each call re-checks these conditions, so a deferred call that runs after a new
            // replay has started does nothing.
            if (!IsOwner || IsPartyLobbyMode || m_ReplayPresentation)
            {
                return;
            }

            if (FirstPersonRoot != null)
            {
                FirstPersonRoot.gameObject.SetActive(true);
            }

            Camera[] cameras = GetComponentsInChildren<Camera>(true);
            for (int i = 0; i < cameras.Length; i++)
            {
                cameras[i].enabled = true;
            }

            ArenaCameraUtil.SetPlayerListenerEnabled(this, true);

            if (m_Weapons == null)
            {
                m_Weapons = GetComponent<PlayerWeaponsManager>();
            }

            if (m_Weapons == null)
            {
                return;
            }

            // While the match is frozen the weapons manager stays disabled, though the cameras and
            // presentation still come back.
            if (!m_MatchFrozen)
            {
                m_Weapons.enabled = true;
            }

            RestoreOwnerWeaponSocket();
            m_Weapons.RestoreFpsPresentation();

            // A negative index means no active weapon, so nothing is reported.
            if (m_Weapons.ActiveWeaponIndex >= 0)
            {
                NotifyWeaponIndex(m_Weapons.ActiveWeaponIndex);
            }
        }

        /// <summary>
        /// The restore runs now and again on each of the next two frames.
        /// </summary>
        IEnumerator RestoreOwnerWeaponsDeferred()
        {
            RestoreOwnerWeaponsAfterReplay();
            yield return null;
            RestoreOwnerWeaponsAfterReplay();
            yield return null;
            RestoreOwnerWeaponsAfterReplay();
        }

        public void ApplyReplayPose(Vector3 position, Quaternion rotation, float pitch, float speed, bool grounded, int weaponIndex)
        {
            // The controller is disabled before the transform is written, so it cannot move the
            // body back.
            CharacterController characterController = GetComponent<CharacterController>();
            if (characterController != null)
            {
                characterController.enabled = false;
            }

            transform.SetPositionAndRotation(position, rotation);
            m_RemoteLookPitch = pitch;

            if (m_Character != null)
            {
                m_Character.SetCameraPitch(pitch);
            }

            if (m_AnimDriver != null)
            {
                m_AnimDriver.ApplyReplayLocomotion(speed, grounded);
            }

            // Weapon switches are applied only on non-owned copies and bots. A negative index, or
            // the weapon already active, changes nothing.
            if (weaponIndex >= 0 && m_Weapons != null && m_Weapons.ActiveWeaponIndex != weaponIndex)
            {
                if (!IsOwner || IsBot)
                {
                    m_Weapons.EquipSlotImmediate(weaponIndex);
                    PlayerHandWeaponAttach handAttach = GetComponent<PlayerHandWeaponAttach>();
                    if (handAttach != null)
                    {
                        handAttach.QueueRefresh();
                    }
                }
            }
        }

        public void PlayReplayShot(int weaponIndex, Vector3 muzzlePos, Quaternion muzzleRot)
        {
            if (m_Weapons == null)
            {
                m_Weapons = GetComponent<PlayerWeaponsManager>();
            }

            if (m_Weapons == null)
            {
                return;
            }

            m_Weapons.EnsureInventorySpawned();

            // A negative index leaves the current weapon equipped. When no weapon is active, the
            // slot lookup is tried next.
            if (weaponIndex >= 0)
            {
                m_Weapons.EquipSlotImmediate(weaponIndex);
            }

            WeaponController weapon = m_Weapons.GetActiveWeapon();
            if (weapon == null)
            {
                weapon = m_Weapons.GetWeaponAtSlotIndex(weaponIndex);
            }

            if (weapon == null)
            {
                return;
            }

            // The weapon is forced active, visible and on world layers before the effects play, so
            // the shot shows even on a body hidden by replay setup.
            weapon.gameObject.SetActive(true);
            weapon.ShowWeapon(true);
            m_Weapons.ApplyWorldWeaponLayers(weapon);
            weapon.PlayReplayShotEffects(muzzlePos, muzzleRot);
        }

        public void ServerPracticeTeleport(Vector3 position, Quaternion rotation)
        {
            if (!PracticeSession.IsActive || !IsServerStarted)
            {
                return;
            }

            // A dead player is respawned before the move. Health sent to observers is the Health
            // component's maximum, or 100 without one.
            if (_isDead.Value)
            {
                FinishRespawnNow();
            }

            m_MatchFrozen = false;
            ApplyTeleportLocal(position, rotation);
            ObserversRespawnAt(position, rotation, m_Health != null ? m_Health.MaxHealth : 100f);
            ForceNetworkTransformSend();
        }

        public void ReturnToSpawnForKickoff()
        {
            // The replay flag is cleared first so the deferred weapon restore below is not
            // blocked. The freeze set afterwards keeps the weapons manager disabled until the
            // match unfreezes it.
            m_ReplayPresentation = false;

            NetworkTransform networkTransform = GetComponent<NetworkTransform>();
            if (networkTransform != null)
            {
                networkTransform.enabled = true;
            }

            // On the server, a dead player goes through FinishRespawnNow instead of the direct
            // teleport.
            if (IsServerStarted && _isDead.Value)
            {
                FinishRespawnNow();
            }
            else
            {
                TeleportToTeamSpawn(notifyClients: true);
            }

            m_MatchFrozen = true;
            ApplyOwnership();
            if (IsOwner)
            {
                StartCoroutine(RestoreOwnerWeaponsDeferred());
            }
        }

        void TeleportToTeamSpawn(bool notifyClients)
        {
            GetTeamSpawn(out Vector3 position, out Quaternion rotation);
            ApplyTeleportLocal(position, rotation);
            ForceNetworkTransformSend();

            // The local move and transform send always happen; observers are only told when asked
            // and when running on the server.
            if (notifyClients && IsServerStarted)
            {
                ObserversRespawnAt(position, rotation, m_Health != null ? m_Health.MaxHealth : 100f);
            }
        }

        void GetTeamSpawn(out Vector3 position, out Quaternion rotation)
        {
            GetTeamSpawnPoint(Team, SpawnSlot, out position, out rotation);
        }

        public static int FindFreeSpawnSlot(ArenaTeam team, NetworkPlayer except = null)
        {
            // The slot count is the bot manager's per-team count when it exists, otherwise the
            // team size, and at least 1. Other spawned players on the team mark their slots; slots
            // out of range are ignored.
            int poolSize = ArenaBotManager.Instance != null
                ? ArenaBotManager.Instance.PlayersPerTeam
                : CustomMatchSettings.TeamSize;
            bool[] used = new bool[Mathf.Max(1, poolSize)];
            IReadOnlyList<NetworkPlayer> players = ActivePlayers;
            for (int i = 0; i < players.Count; i++)
            {
                NetworkPlayer player = players[i];
                if (player == null || player == except || !player.IsSpawned || player.Team != team)
                {
                    continue;
                }

                int slot = player.SpawnSlot;
                if (slot >= 0 && slot < used.Length)
                {
                    used[slot] = true;
                }
            }

            for (int slot = 0; slot < used.Length; slot++)
            {
                if (used[slot])
                {
                    continue;
                }

                // The lowest unmarked slot wins. For a human, slots reserved in the roster are
                // skipped as well; bots and calls without a player may take them. Example: 3
                // slots, 0 and 2 taken, 1 reserved: a bot gets 1, while a human finds none and
                // falls back to 0 even though it is taken.
                if (except == null || except.IsBot || !MatchRosterState.IsReserved((int)team, slot))
                {
                    return slot;
                }
            }

            return 0;
        }

        public static void GetTeamSpawnPoint(ArenaTeam team, int slot, out Vector3 position, out Quaternion rotation)
        {
            Transform spawn = FindTeamSpawnTransform(team, slot);

            if (spawn != null)
            {
                position = spawn.position;
                rotation = spawn.rotation;
            }
            else
            {
                // Without a spawn object, a fixed position mirrored across the teams is used, with
                // each team facing the opposite way.
                position = new Vector3(team == ArenaTeam.Red ? -20f : 20f, 1f, -54.2f);
                rotation = team == ArenaTeam.Red ? Quaternion.Euler(0f, 90f, 0f) : Quaternion.Euler(0f, -90f, 0f);
            }

            float centerY = position.y;
            Vector3 rayOrigin = position + Vector3.up * 1.5f;
            // A ray from 1.5 above the spawn, 4 long, finds the floor, ignoring triggers. A hit
            // counts only between 2 below and 1.25 above the spawn height. Example: spawn y 1 and
            // floor 0 gives y 0.05; a floor at 2.4 is out of range, so y stays 1.
            if (Physics.Raycast(rayOrigin, Vector3.down, out RaycastHit floorHit, 4f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore) &&
                floorHit.point.y >= centerY - 2f && floorHit.point.y <= centerY + 1.25f)
            {
                position.y = floorHit.point.y + 0.05f;
            }
        }

        static Transform FindTeamSpawnTransform(ArenaTeam team, int slot)
        {
            string[] names = team == ArenaTeam.Red
                ? new[] { "RedSpawn", "RedSpawn2", "RedSpawn3" }
                : new[] { "BlueSpawn", "BlueSpawn2", "BlueSpawn3" };
            // Slots above 2 share the third name. If that object is missing, the first of the
            // three that exists is used, and null comes back when none exist.
            int index = Mathf.Clamp(slot, 0, names.Length - 1);
            GameObject spawnObject = GameObject.Find(names[index]);
            if (spawnObject != null)
            {
                return spawnObject.transform;
            }

            for (int i = 0; i < names.Length; i++)
            {
                GameObject fallback = GameObject.Find(names[i]);
                if (fallback != null)
                {
                    return fallback.transform;
                }
            }

            return null;
        }

        void ApplyTeleportLocal(Vector3 position, Quaternion rotation)
        {
            CharacterController characterController = GetComponent<CharacterController>();
            // The controller is turned back on afterwards only when this machine simulates the
            // body and the player is alive. Otherwise it stays off after the teleport.
            bool reenableController = characterController != null && IsLocallySimulated && !_isDead.Value;
            if (characterController != null)
            {
                characterController.enabled = false;
            }

            transform.SetPositionAndRotation(position, rotation);
            m_HasMovementSample = false;

            if (m_Character != null)
            {
                m_Character.CharacterVelocity = Vector3.zero;
            }

            if (characterController != null)
            {
                characterController.enabled = reenableController;
            }
        }

        public void RequestReplaySkip(int sequence)
        {
            // Only the owner of a spawned human sends the vote.
            if (!IsOwner || !IsSpawned || IsBot)
            {
                return;
            }

            ServerVoteReplaySkip(sequence);
        }

        public void RequestBallShot(Vector3 velocity, float damage)
        {
            // Off the server this call does nothing.
            if (IsServerStarted)
            {
                ApplyBallShot(velocity, damage);
            }
        }

        public void RequestPlayerKnockback(NetworkPlayer victim, Vector3 velocity)
        {
            if (victim == null || !victim.IsSpawned)
            {
                return;
            }

            if (IsServerStarted)
            {
                victim.ServerApplyKnockback(velocity);
            }
        }

        public void RequestBallBodyHit(Vector3 playerVelocity, Vector3 moveDirection, float bodyHitForce)
        {
            // A host applies the hit directly. A client sends it only for the player it owns, and
            // records the request in diagnostics first.
            if (IsServerStarted)
            {
                ApplyBallBodyHit(playerVelocity, moveDirection, bodyHitForce);
            }
            else
            {
                if (!IsOwner)
                {
                    return;
                }

                MatchNetworkDiagnostics.Instance?.LocalBodyRequest();
                ServerBallBodyHit(playerVelocity, moveDirection, bodyHitForce);
            }
        }

        public void ServerApplyGoalExplosion(Vector3 origin, float radius, float speed, float lift, float momentumSeconds)
        {
            if (!IsServerStarted || radius <= 0f)
            {
                return;
            }

            Vector3 toPlayer = transform.position - origin;
            float distance = toPlayer.magnitude;
            if (distance >= radius)
            {
                return;
            }

            // Falloff is linear: full strength at the origin and zero at the radius. Example:
            // radius 10, distance 4, speed 20, lift 5 gives falloff 0.6, which is 12 outward and 3
            // up. A player exactly above the origin gets lift only.
            float falloff = 1f - distance / radius;
            Vector3 horizontal = Vector3.ProjectOnPlane(toPlayer, Vector3.up).normalized;
            Vector3 velocity = (horizontal * speed + Vector3.up * lift) * falloff;
            ServerApplyKnockback(velocity, momentumSeconds);
        }

        void ServerApplyKnockback(Vector3 velocity, float momentumSeconds = 0.35f)
        {
            if (!IsServerStarted || _isDead.Value)
            {
                return;
            }

            // Movement checks are waived until the momentum time plus 2 seconds, and for at least
            // 2 seconds. With the default 0.35 that is 2.35 seconds of unscaled time.
            m_MovementExemptUntil = Time.unscaledTime + Mathf.Max(2f, momentumSeconds + 2f);
            ObserversApplyKnockback(velocity, momentumSeconds);
        }
    }
}
