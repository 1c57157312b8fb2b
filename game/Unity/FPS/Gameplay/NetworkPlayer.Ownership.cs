/*
 * Keeps a networked player's local presentation and control in step with its replicated state, and
 * runs the server side of damage, respawn, lobby pose, team assignment and replay clip delivery.
 * ApplyOwnership is the hub: it rebuilds cameras, input, movement, weapons, body visibility,
 * hitboxes and cursor from ownership, the synced death and lobby flags, and the local freeze and
 * replay flags. It runs after spawn, on death changes, on freeze changes, on each lobby pose and
 * on forced match presentation. The server changes synced values such as _isDead, _health,
 * _partyLobby and _team, and peers react through change callbacks. Damage flows from RequestDamage
 * into the victim's ApplyDamageServer, then through TickRespawn to FinishRespawnNow.
 */
using System.Collections;
using System.Collections.Generic;
using Unity.FPS.Game;
using Unity.FPS.Gameplay;
using FishNet;
using FishNet.Component.Transforming;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

namespace Unity.FPS.Gameplay
{
    /// <summary>
    /// Networked player (FPS combat). Health/respawn replicate via FishNet.
    /// Full match presentation requires PartySession.MatchStarted.
    /// </summary>
    public partial class NetworkPlayer : NetworkBehaviour
    {
        /// <summary>
        /// Post-spawn setup coroutine. It also polls for several frames, because the synced weapon
        /// index and the spawned weapon inventory may not be ready on the first frames.
        /// </summary>
        private IEnumerator ApplyOwnershipAfterStart()
        {
            // Defers everything below by one frame, so the synced values read next are read after
            // the spawn frame.
            yield return null;
            if (m_AnimDriver != null)
            {
                m_AnimDriver.EnsureBody();
            }

            // Copies the replicated lobby flag into the local field before the checks below use
            // it.
            m_PartyLobbyMode = _partyLobby.Value;
            if (IsOwner && !_isDead.Value && !IsPartyLobbyMode && HasAssignedTeam)
            {
                // A living, team-assigned owner whose local health reads zero is revived first. It
                // is given the synced health when that is positive, otherwise -1.
                if (m_Health != null && m_Health.CurrentHealth <= 0f)
                {
                    m_Health.Revive(_health.Value > 0f ? _health.Value : -1f);
                }

                TeleportToTeamSpawn(false);
            }

            // Runs after the revive and teleport, so presentation is built from the player's
            // restored state.
            ApplyOwnership();
            if (IsOwner && PartySession.MatchStarted && !IsPartyLobbyMode)
            {
                EnsureArenaWeapons();
            }

            // Bots poll for exactly 8 frames. On the server each frame reassigns the bot's weapon;
            // on clients the synced index is applied once it is non-negative.
            if (IsBot)
            {
                for (int i = 0; i < 8; i++)
                {
                    yield return null;
                    if (base.IsServerStarted)
                    {
                        AssignBotWeapon();
                    }
                    else if (_weaponIndex.Value >= 0)
                    {
                        ApplyRemoteWeapon(_weaponIndex.Value);
                    }
                }

                yield break;
            }

            // Remote copies poll for 10 frames, re-fetching the weapons manager, spawning the
            // inventory and building the body before applying the synced weapon. If the index is
            // still -1 but a weapon exists, slot 0 is shown.
            if (!IsOwner)
            {
                for (int i = 0; i < 10; i++)
                {
                    yield return null;
                    if (m_Weapons == null)
                    {
                        m_Weapons = GetComponent<PlayerWeaponsManager>();
                    }

                    m_Weapons?.EnsureInventorySpawned();
                    if (m_AnimDriver != null)
                    {
                        m_AnimDriver.EnsureBody();
                    }

                    if (_weaponIndex.Value >= 0)
                    {
                        ApplyRemoteWeapon(_weaponIndex.Value);
                    }
                    else if (m_Weapons != null && m_Weapons.GetFirstSpawnedWeapon() != null)
                    {
                        ApplyRemoteWeapon(0);
                    }
                }
            }
            else
            {
                // The living owner announces its current active weapon, so remote copies have an
                // index to apply.
                if (!_isDead.Value && m_Weapons != null && m_Weapons.ActiveWeaponIndex >= 0)
                {
                    NotifyWeaponIndex(m_Weapons.ActiveWeaponIndex);
                }
            }
        }

        public void RefreshBodyVisibility() => ApplyOwnership();

        /// <summary>
        /// Moves the weapon socket from its first-person parent onto the player root for remote or
        /// dead presentation. SetParent with true keeps its world pose.
        /// </summary>
        private void EnsureRemoteWeaponSocketActive()
        {
            if (m_Weapons == null)
            {
                m_Weapons = GetComponent<PlayerWeaponsManager>();
            }

            if (m_Weapons == null || m_Weapons.WeaponParentSocket == null)
            {
                return;
            }

            Transform socket = m_Weapons.WeaponParentSocket;
            // Captures the original parent and local pose only once. If this ran after the socket
            // had already moved, the root would be saved as the original parent.
            if (m_FpSocketOriginalParent == null)
            {
                m_FpSocketOriginalParent = socket.parent;
                m_FpSocketOriginalLocalPos = socket.localPosition;
                m_FpSocketOriginalLocalRot = socket.localRotation;
            }

            if (socket.parent != transform)
            {
                socket.SetParent(transform, true);
                socket.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Reverses EnsureRemoteWeaponSocketActive. It does nothing when the socket was never moved
        /// or is already back. The saved local position and rotation are reapplied, because
        /// SetParent with false keeps the local values from the root.
        /// </summary>
        private void RestoreOwnerWeaponSocket()
        {
            if (m_Weapons == null || m_Weapons.WeaponParentSocket == null || m_FpSocketOriginalParent == null)
            {
                return;
            }

            Transform socket = m_Weapons.WeaponParentSocket;
            if (socket.parent == m_FpSocketOriginalParent)
            {
                return;
            }

            socket.SetParent(m_FpSocketOriginalParent, false);
            socket.localPosition = m_FpSocketOriginalLocalPos;
            socket.localRotation = m_FpSocketOriginalLocalRot;
            socket.gameObject.SetActive(true);
        }

        /// <summary>
        /// Rebuilds presentation from current state and can be called repeatedly. Every enable flag
        /// is reassigned each call rather than toggled.
        /// </summary>
        private void ApplyOwnership()
        {
            bool owned = IsOwner;
            bool alive = !_isDead.Value;
            bool inLobbyMode = IsPartyLobbyMode;
            // Local control is on only for the owner, or for a bot on the server, while alive,
            // unfrozen, outside replay and outside lobby. Example: an owner who is alive during a
            // freeze gets false, so input, character, controller and weapons are off while the
            // cameras stay on.
            bool controlsActive = ((owned || (IsBot && base.IsServerStarted)) && alive && !m_MatchFrozen && !m_ReplayPresentation && !inLobbyMode);

            if (m_Weapons == null)
            {
                m_Weapons = GetComponent<PlayerWeaponsManager>();
            }

            // The plain body renderer is always switched off; body visibility is handled only
            // through the anim driver below.
            if (BodyRenderer != null)
            {
                BodyRenderer.enabled = false;
            }

            if (m_AnimDriver != null)
            {
                m_AnimDriver.HideCapsuleMesh();
            }

            // The true argument includes cameras on inactive children, so rig cameras are switched
            // off even while hidden.
            foreach (Camera cam in GetComponentsInChildren<Camera>(true))
            {
                cam.enabled = owned && !m_ReplayPresentation && !inLobbyMode;
            }

            ArenaCameraUtil.SetPlayerListenerEnabled(this, owned && !m_ReplayPresentation && !inLobbyMode);

            var input = GetComponent<PlayerInputHandler>();
            if (input != null)
            {
                input.enabled = controlsActive;
                if (IsBot)
                {
                    input.BotDriven = true;
                }
            }

            if (m_Character != null)
            {
                m_Character.enabled = controlsActive;
            }

            var characterController = GetComponent<CharacterController>();
            if (characterController != null)
            {
                characterController.enabled = controlsActive;
            }

            // The jetpack follows ownership and life only, not freeze, replay or lobby.
            var jetpack = GetComponent<Jetpack>();
            if (jetpack != null)
            {
                jetpack.enabled = owned && alive;
            }

            if (m_Weapons != null)
            {
                m_Weapons.enabled = controlsActive;
            }

            // Three presentations. A living owner outside the lobby gets the first-person rig with
            // the socket restored. Lobby hides the rig and weapons. Anything else, including a
            // dead owner, uses the normal network transform with the socket on the root.
            if (owned && alive && !inLobbyMode)
            {
                if (FirstPersonRoot != null)
                {
                    FirstPersonRoot.gameObject.SetActive(true);
                }

                RestoreOwnerWeaponSocket();
            }
            else if (inLobbyMode)
            {
                // No weapon / FP rig during lobby.
                if (FirstPersonRoot != null)
                {
                    FirstPersonRoot.gameObject.SetActive(false);
                }
                SetNetworkTransformLobbyMode(true);
                if (m_Weapons != null)
                {
                    m_Weapons.enabled = false;
                    m_Weapons.HideAllWeaponMeshes();
                    m_Weapons.SetWeaponCameraOverlayEnabled(false);
                }
            }
            else
            {
                SetNetworkTransformLobbyMode(false);
                var netTransform = GetComponent<NetworkTransform>();
                if (netTransform != null)
                {
                    netTransform.enabled = true;
                }

                EnsureRemoteWeaponSocketActive();
                if (FirstPersonRoot != null)
                {
                    FirstPersonRoot.gameObject.SetActive(true);
                }
            }

            // Only a living owner outside the lobby, without forced third-person preview, hides
            // its body; every other case shows the full body. Ragdoll is on exactly when dead.
            if (m_AnimDriver != null)
            {
                if (m_AnimDriver.BodyInstance == null)
                {
                    m_AnimDriver.EnsureBody();
                }

                PlayerHandWeaponAttach handAttach = GetComponent<PlayerHandWeaponAttach>();
                bool forceThirdPerson = handAttach != null && handAttach.ForceThirdPersonPreview;

                if (!alive)
                {
                    m_AnimDriver.SetBodyVisibility(PlayerAnimDriver.BodyVisMode.Full);
                }
                else if (inLobbyMode)
                {
                    m_AnimDriver.SetBodyVisibility(PlayerAnimDriver.BodyVisMode.Full);
                }
                else if (owned && forceThirdPerson)
                {
                    m_AnimDriver.SetBodyVisibility(PlayerAnimDriver.BodyVisMode.Full);
                }
                else if (owned)
                {
                    m_AnimDriver.SetBodyVisibility(PlayerAnimDriver.BodyVisMode.Hidden);
                }
                else
                {
                    m_AnimDriver.SetBodyVisibility(PlayerAnimDriver.BodyVisMode.Full);
                }

                m_AnimDriver.SetRagdoll(!alive);
            }

            // The hand attach component is added when absent, so a refresh is queued after each
            // call.
            var attach = GetComponent<PlayerHandWeaponAttach>();
            if (attach == null)
            {
                attach = gameObject.AddComponent<PlayerHandWeaponAttach>();
            }

            attach.QueueRefresh();

            var meshHitbox = GetComponent<PlayerMeshHitbox>();
            if (meshHitbox != null)
            {
                // Hitboxes are on when alive and not locally controlled. Example: a remote player
                // seen by another peer has them on; the owner's own copy, or a server-run bot on
                // the server, has them off.
                bool hitboxesOn = alive && !controlsActive;
                meshHitbox.SetHitboxesEnabled(hitboxesOn);
                meshHitbox.SetBlockerSolid(hitboxesOn);
            }
            else if (m_Hitbox != null)
            {
                m_Hitbox.enabled = alive && !controlsActive;
            }

            // The owner registers itself with the ActorsManager on each call. It frees the cursor
            // in the lobby, or locks it when UI is not blocking gameplay.
            if (owned)
            {
                var actors = Object.FindFirstObjectByType<ActorsManager>();
                if (actors != null)
                {
                    actors.SetPlayer(gameObject);
                }

                if (inLobbyMode)
                {
                    // No gun — free cursor in the lobby.
                    Cursor.lockState = CursorLockMode.None;
                    Cursor.visible = true;
                }
                else if (!MatchUiState.GameplayInputBlocked)
                {
                    Cursor.lockState = CursorLockMode.Locked;
                    Cursor.visible = false;
                    ArenaCameraUtil.DisableLobbyAndSpectatorCameras(transform);
                }

                if (alive && !inLobbyMode && m_Weapons != null && m_Weapons.ActiveWeaponIndex >= 0)
                {
                    NotifyWeaponIndex(m_Weapons.ActiveWeaponIndex);
                }
            }
            else
            {
                // For non-owners once the match has started outside the lobby, the method returns
                // early after disabling lobby and spectator cameras, so the weapon steps below are
                // skipped.
                if (PartySession.MatchStarted && !inLobbyMode)
                {
                    ArenaCameraUtil.DisableLobbyAndSpectatorCameras(transform);
                    return;
                }

                // A remote copy that is not locally controlled shows the synced weapon. A server
                // bot under local control announces its own index instead.
                if (alive && !controlsActive)
                {
                    m_Weapons?.EnsureInventorySpawned();
                    if (_weaponIndex.Value >= 0)
                    {
                        ApplyRemoteWeapon(_weaponIndex.Value);
                    }
                }
                else if (alive && controlsActive && m_Weapons != null && m_Weapons.ActiveWeaponIndex >= 0)
                {
                    NotifyWeaponIndex(m_Weapons.ActiveWeaponIndex);
                }
            }
        }

        /// <summary>
        /// Client-side mirror of synced health. Server-side invocations are ignored, and a value
        /// approximately equal to the local one is not reapplied.
        /// </summary>
        private void OnHealthChanged(float prev, float next, bool asServer)
        {
            if (asServer || m_Health == null)
            {
                return;
            }

            if (Mathf.Approximately(m_Health.CurrentHealth, next))
            {
                return;
            }

            m_Health.ApplyNetworkHealth(next);
        }

        /// <summary>
        /// Death sync handler. A change to true marks the character dead. A change from true to
        /// false revives with the synced health, falling back to max health and then 100, and the
        /// owner returns to its team spawn. Presentation is rebuilt in every case.
        /// </summary>
        private void OnDeadChanged(bool prev, bool next, bool asServer)
        {
            if (next)
            {
                if (m_Character != null)
                {
                    m_Character.MarkDeadFromArena();
                }
            }
            else if (prev)
            {
                float hp = _health.Value > 0f ? _health.Value : (m_Health != null ? m_Health.MaxHealth : 100f);
                if (m_Health != null)
                {
                    m_Health.Revive(hp);
                }

                if (m_Character != null)
                {
                    m_Character.ReviveFromArena();
                }

                if (IsOwner)
                {
                    TeleportToTeamSpawn(false);
                }
            }

            ApplyOwnership();
        }

        private void OnLocalHealthDied()
        {
            // Server gates death in ApplyDamageServer; client death is driven by _isDead sync.
        }

        /// <summary>
        /// Called on the attacker's object with the victim as argument. Nothing happens for a null
        /// or unspawned victim, non-positive damage or self-damage, and only a running server
        /// applies it.
        /// </summary>
        public void RequestDamage(NetworkPlayer victim, float damage)
        {
            if (victim == null || !victim.IsSpawned || damage <= 0f)
            {
                return;
            }

            if (victim == this)
            {
                return;
            }

            if (base.IsServerStarted)
            {
                victim.ApplyDamageServer(this, damage);
            }
        }

        /// <summary>
        /// Server damage gate, checked in order: practice with player damage off (human victims
        /// only), not server, already dead, no health component, football play frozen, invalid or
        /// self attacker, non-positive damage, and same team without friendly fire.
        /// </summary>
        private void ApplyDamageServer(NetworkPlayer attacker, float damage)
        {
            if (PracticeSession.IsActive && !IsBot && PracticeArena.Instance != null && !PracticeArena.Instance.PlayerDamage)
            {
                return;
            }

            if (!base.IsServerStarted || _isDead.Value || m_Health == null)
            {
                return;
            }

            if (FootballGameManager.Instance != null && FootballGameManager.Instance.IsPlayFrozen)
            {
                return;
            }

            if (attacker == null || attacker == this || !attacker.IsSpawned)
            {
                return;
            }

            if (damage <= 0f)
            {
                return;
            }

            if (!FriendlyFire && attacker.Team == Team)
            {
                return;
            }

            // Invincible is cleared before damage, and the resulting health is copied into the
            // synced value so clients receive it through OnHealthChanged.
            m_Health.Invincible = false;
            m_Health.TakeDamage(damage, attacker.gameObject);
            _health.Value = m_Health.CurrentHealth;

            // Since _isDead is still false, kill and death credit, the death effect and the kill
            // feed are sent only on the transition into death. The respawn countdown starts from
            // RespawnDelay.
            if (m_Health.IsDead && !_isDead.Value)
            {
                _isDead.Value = true;
                m_Respawning = true;
                m_RespawnRemaining = RespawnDelay;

                attacker.ServerAddKill();
                ServerAddDeath();

                ObserversDeathFx(RespawnDelay);
                ObserversKillFeed(attacker.DisplayName, DisplayName);
            }
        }

        /// <summary>
        /// Each peer where the player is dead counts the timer down unless football play is frozen.
        /// Only the server with m_Respawning set finishes the respawn. Example: with a RespawnDelay
        /// of 3 and deltaTime around 0.0167, that takes about 180 frames, and a freeze pauses it.
        /// </summary>
        private void TickRespawn()
        {
            if (!_isDead.Value)
            {
                return;
            }

            bool frozen = FootballGameManager.Instance != null && FootballGameManager.Instance.IsPlayFrozen;
            if (!frozen && m_RespawnRemaining > 0f)
            {
                m_RespawnRemaining -= Time.deltaTime;
            }

            if (!base.IsServerStarted || !m_Respawning)
            {
                return;
            }

            if (frozen)
            {
                return;
            }

            if (m_RespawnRemaining > 0f)
            {
                return;
            }

            FinishRespawnNow();
        }

        /// <summary>
        /// Order matters here: revive and sync full health, teleport, and only then clear _isDead.
        /// This way OnDeadChanged on peers sees positive synced health. The RPC sends the spawn
        /// pose and max health, or 100 without a health component.
        /// </summary>
        private void FinishRespawnNow()
        {
            if (m_Health != null)
            {
                m_Health.Revive(-1f);
                _health.Value = m_Health.MaxHealth;
            }

            GetTeamSpawn(out Vector3 pos, out Quaternion rot);
            ApplyTeleportLocal(pos, rot);
            _isDead.Value = false;
            m_RespawnRemaining = 0f;
            ObserversRespawnAt(pos, rot, m_Health != null ? m_Health.MaxHealth : 100f);
            m_Respawning = false;
        }

        /// <summary>
        /// Stores the freeze flag and rebuilds presentation unless a replay is showing. When play
        /// is unfrozen the owner restarts its weapon restore.
        /// </summary>
        public void SetMatchFrozen(bool frozen)
        {
            m_MatchFrozen = frozen;
            if (!m_ReplayPresentation)
            {
                ApplyOwnership();
            }

            if (!frozen && IsOwner && !IsPartyLobbyMode && !m_ReplayPresentation)
            {
                StartCoroutine(RestoreOwnerWeaponsDeferred());
            }
        }

        /// <summary>Server: roam in a visible lobby with the party (no kit/combat yet).</summary>
        public void EnterPartyLobbyMode()
        {
            // Server only. It clears readiness, sets both the local and synced lobby flags, and
            // publishes the current pose so peers place the player there.
            if (!base.IsServerStarted)
            {
                return;
            }

            m_PartyLobbyMode = true;
            _partyLobby.Value = true;
            _isReady.Value = false;
            ObserversSetPartyLobby(true);
            PublishLobbyPose(transform.position, transform.rotation);
        }

        /// <summary>
        /// Server-authoritative lobby pose — host drives FishNet transform + ClientRpc.
        /// </summary>
        public void PublishLobbyPose(Vector3 pos, Quaternion rot)
        {
            // The pose goes into synced values, which ApplyLobbyPoseFromSync and TargetSyncLobbyTo
            // read later, and is also applied locally and sent by RPC.
            if (!base.IsServerStarted)
            {
                return;
            }

            _lobbyPos.Value = pos;
            _lobbyRot.Value = rot;
            ApplyLobbyPoseLocal(pos, rot);
            ObserversSetLobbyPose(pos, rot);
        }

        private void ApplyLobbyPoseFromSync()
        {
            // A synced pose is ignored unless the player is in lobby mode.
            if (!IsPartyLobbyMode)
            {
                return;
            }

            ApplyLobbyPoseLocal(_lobbyPos.Value, _lobbyRot.Value);
        }

        /// <summary>
        /// Lobby transform mode is switched on before the teleport, then the body is built and
        /// presentation is rebuilt around the new pose.
        /// </summary>
        private void ApplyLobbyPoseLocal(Vector3 pos, Quaternion rot)
        {
            SetNetworkTransformLobbyMode(true);
            ApplyTeleportLocal(pos, rot);
            if (m_AnimDriver != null)
            {
                m_AnimDriver.EnsureBody();
            }

            ApplyOwnership();
        }

        /// <summary>
        /// Sends a replay clip to each active remote client through the player object it owns, in 8
        /// KiB pieces. Example: 20000 bytes gives (20000 + 8191) / 8192 = 3 chunks of 8192, 8192
        /// and 3616 bytes. A begin message with total length and count comes first, then each
        /// indexed chunk.
        /// </summary>
        public static void ServerBroadcastReplayClip(byte[] payload)
        {
            if (payload == null || payload.Length == 0 || !InstanceFinder.IsServerStarted)
            {
                return;
            }

            const int chunk = 8 * 1024;
            int chunks = (payload.Length + chunk - 1) / chunk;

            foreach (var c in InstanceFinder.ServerManager.Clients.Values)
            {
                if (c == null || !c.IsActive)
                {
                    continue;
                }

                // On a host, the local client is skipped.
                if (InstanceFinder.IsClientStarted && c.IsLocalClient)
                {
                    continue;
                }

                // Linear search for the spawned player owned by this connection. A connection
                // without one is logged and receives nothing.
                NetworkPlayer player = null;
                for (int i = 0; i < ActivePlayers.Count; i++)
                {
                    NetworkPlayer p = ActivePlayers[i];
                    if (p != null && p.IsSpawned && p.Owner == c)
                    {
                        player = p;
                        break;
                    }
                }

                if (player == null)
                {
                    Debug.LogWarning($"[Replay] No player for connection {c.ClientId} — clip not sent.");
                    continue;
                }

                player.TargetReplayClipBegin(c, payload.Length, chunks);
                for (int i = 0; i < chunks; i++)
                {
                    int off = i * chunk;
                    int len = Mathf.Min(chunk, payload.Length - off);
                    // Each chunk is a fresh array holding its slice of the payload.
                    byte[] part = new byte[len];
                    System.Buffer.BlockCopy(payload, off, part, 0, len);
                    player.TargetReplayClipChunk(c, i, part);
                }
            }
        }

        public void TargetSyncLobbyTo(NetworkConnection conn)
        {
            // Sends this player's lobby pose and flag to one connection. Nothing is sent once the
            // match has started and the player has left the lobby, or to the player's own owner.
            if (!base.IsServerStarted || conn == null || !conn.IsActive)
            {
                return;
            }

            if (PartySession.MatchStarted && !_partyLobby.Value)
            {
                return;
            }

            if (conn == Owner)
            {
                return;
            }

            TargetApplyLobbyState(conn, _lobbyPos.Value, _lobbyRot.Value, _partyLobby.Value);
        }

        /// <summary>Server: tell the client to join the matchmaking lobby.</summary>
        public void ServerSendJoinMatchmakingLobby(ulong lobbyId, ulong matchPartyId = 0)
        {
            // Server only, for non-bots whose owner connection is valid. A lobby id of 0 is
            // rejected, while matchPartyId defaults to 0.
            if (!base.IsServerStarted || IsBot || Owner == null || !Owner.IsValid || lobbyId == 0)
            {
                return;
            }

            TargetJoinMatchmakingLobby(Owner, lobbyId, matchPartyId);
        }

        /// <summary>
        /// Finds the replay director first on the football game manager's object, then anywhere in
        /// the scene including inactive objects. The clip is dropped with a warning if neither is
        /// found, and the manager is told after a successful import.
        /// </summary>
        private void ImportReplayClip(byte[] payload)
        {
            if (payload == null || payload.Length == 0)
            {
                return;
            }

            var director = FootballGameManager.Instance != null
                ? FootballGameManager.Instance.GetComponent<GoalReplayDirector>()
                : null;

            if (director == null)
            {
                director = Object.FindFirstObjectByType<GoalReplayDirector>(FindObjectsInactive.Include);
            }

            if (director == null)
            {
                Debug.LogWarning("[Replay] GoalReplayDirector missing on client — cannot import clip.");
                return;
            }

            Debug.Log($"[Replay] Client imported clip ({payload.Length} bytes).");
            director.ImportClipFromBytes(payload);

            var game = FootballGameManager.Instance;
            if (game != null)
            {
                game.OnClientReplayClipImported();
            }
        }

        public void EnterMatchFromParty()
        {
            // Server only. It clears the lobby and ready flags, assigns a team, and leaves the
            // rest to a coroutine that starts on the next frame.
            if (!base.IsServerStarted)
            {
                return;
            }

            m_PartyLobbyMode = false;
            _partyLobby.Value = false;
            _isReady.Value = false;

            AssignTeamForMatch();
            StartCoroutine(EnterMatchFromPartyNextFrame());
        }

        /// <summary>
        /// Can run on any peer. It marks the match started unless practice is active and clears the
        /// lobby flag (the synced flag only on the server). Then it rebuilds presentation and
        /// weapons, asks components to ScheduleApply without requiring a receiver, and on the
        /// server teleports and pushes a transform update.
        /// </summary>
        public void ForceMatchPresentationFromParty()
        {
            if (!PracticeSession.IsActive)
            {
                PartySession.MarkMatchStarted();
            }

            m_PartyLobbyMode = false;
            if (base.IsServerStarted)
            {
                _partyLobby.Value = false;
            }

            ArenaCameraUtil.DisableLobbyAndSpectatorCameras(transform);

            var nt = GetComponent<NetworkTransform>();
            if (nt != null && !IsPartyLobbyMode)
            {
                nt.enabled = true;
            }

            ApplyOwnership();
            EnsureArenaWeapons();
            EnsureOwnerMatchPresentation();
            SendMessage("ScheduleApply", SendMessageOptions.DontRequireReceiver);

            if (IsOwner && !IsPartyLobbyMode)
            {
                StartCoroutine(MaintainArenaControl());
            }

            if (base.IsServerStarted)
            {
                TeleportToTeamSpawn(true);
                ForceNetworkTransformSend();
            }
        }

        /// <summary>
        /// Owner-only presentation: rig, all cameras, listener, and a locked cursor when UI is not
        /// blocking input. Unlike ApplyOwnership, it does not check whether the player is alive.
        /// </summary>
        private void EnsureOwnerMatchPresentation()
        {
            if (!IsOwner || IsPartyLobbyMode || m_ReplayPresentation)
            {
                return;
            }

            if (FirstPersonRoot != null)
            {
                FirstPersonRoot.gameObject.SetActive(true);
            }

            foreach (Camera cam in GetComponentsInChildren<Camera>(true))
            {
                cam.enabled = true;
            }

            ArenaCameraUtil.SetPlayerListenerEnabled(this, true);

            if (!MatchUiState.GameplayInputBlocked)
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }
        }

        /// <summary>
        /// The owner, outside lobby and replay and with a weapons manager, restores its weapons in
        /// a coroutine.
        /// </summary>
        private void EnsureArenaWeapons()
        {
            if (!IsOwner || IsPartyLobbyMode || m_ReplayPresentation)
            {
                return;
            }

            if (m_Weapons == null)
            {
                m_Weapons = GetComponent<PlayerWeaponsManager>();
            }

            if (m_Weapons == null)
            {
                return;
            }

            StartCoroutine(RestoreOwnerWeaponsDeferred());
        }

        /// <summary>
        /// Keeps the cursor locked for up to 90 frames, about 1.5 seconds at 60 fps. Frames blocked
        /// by UI still count toward the 90, and the loop stops early if ownership, spawn, lobby or
        /// replay state changes.
        /// </summary>
        private IEnumerator MaintainArenaControl()
        {
            for (int i = 0; i < 90; i++)
            {
                if (!IsOwner || !IsSpawned || IsPartyLobbyMode || m_ReplayPresentation)
                {
                    yield break;
                }

                if (MatchUiState.GameplayInputBlocked)
                {
                    yield return null;
                    continue;
                }

                if (Cursor.lockState != CursorLockMode.Locked)
                {
                    Cursor.lockState = CursorLockMode.Locked;
                    Cursor.visible = false;
                }

                yield return null;
            }
        }

        /// <summary>
        /// Roster overload. It restores team, slot and all stats from an entry, while bots and
        /// negative teams are ignored. When verification is required, the entry's team and slot
        /// must match the verified record exactly, or the call is dropped.
        /// </summary>
        public void ServerAssignTeamAndSlot(MatchRosterState.Entry entry)
        {
            if (!base.IsServerStarted || IsBot)
            {
                return;
            }

            if (entry.Team < 0)
            {
                return;
            }

            if (VerifiedServerPlayers.Required)
            {
                if (Owner == null
                    || !VerifiedServerPlayers.TryGet(Owner.ClientId, out VerifiedServerPlayer verified)
                    || entry.Team != verified.Team
                    || entry.SpawnSlot != verified.Slot)
                {
                    return;
                }
            }

            _team.Value = entry.Team;
            m_SpawnSlot = entry.SpawnSlot;
            _spawnSlot.Value = entry.SpawnSlot;
            _kills.Value = entry.Kills;
            _goals.Value = entry.Goals;
            _deaths.Value = entry.Deaths;
            _assists.Value = entry.Assists;
            _saves.Value = entry.Saves;

            _partyLobby.Value = false;
            m_PartyLobbyMode = false;

            var actor = GetComponent<Actor>();
            if (actor != null)
            {
                // Actor affiliation is the team plus one. Example: team 0 becomes affiliation 1.
                actor.Affiliation = entry.Team + 1;
            }

            TeleportToTeamSpawn(true);
            ForceNetworkTransformSend();
            MatchRosterState.RememberActivePlayer(this);
        }
        /// <summary>
        /// Plain overload. When verification is required, the verified team and slot replace the
        /// passed values instead of rejecting a mismatch. Stats are left unchanged.
        /// </summary>
        public void ServerAssignTeamAndSlot(int team, int spawnSlot)
        {
            if (!base.IsServerStarted || IsBot)
            {
                return;
            }

            if (team < 0)
            {
                return;
            }

            if (VerifiedServerPlayers.Required)
            {
                if (Owner == null || !VerifiedServerPlayers.TryGet(Owner.ClientId, out VerifiedServerPlayer verified))
                {
                    return;
                }

                team = verified.Team;
                spawnSlot = verified.Slot;
            }

            _team.Value = team;
            m_SpawnSlot = spawnSlot;
            _spawnSlot.Value = spawnSlot;

            _partyLobby.Value = false;
            m_PartyLobbyMode = false;

            var actor = GetComponent<Actor>();
            if (actor != null)
            {
                actor.Affiliation = team + 1;
            }

            TeleportToTeamSpawn(true);
            ForceNetworkTransformSend();
            MatchRosterState.RememberActivePlayer(this);
        }

        public void ServerSetMatchPartyId(ulong partyId)
        {
            // Server only and not for bots; any party id, including 0, is stored.
            if (!base.IsServerStarted || IsBot)
            {
                return;
            }

            _matchPartyId.Value = partyId;
        }
    }
}
