/*
 * Wraps a player's character in a FishNet network object. It keeps a static list of live players,
 * turns synced-value changes into local events and component refreshes, and sends crouch, look
 * pitch, eye offset, field of view and run/grounded state from the simulating instance to the
 * server at a limited rate. On the server, OnStartServer picks lobby or match mode and resets
 * team, health and stats. Bots call PrepareBot before they spawn and FinishBotSetup after. Owner
 * shots go to the server as shot data, while bot shots on the server raise ServerShotAccepted and
 * send fire effects to observers.
 */
using System;
using System.Collections.Generic;
using FishNet;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;
using Unity.FPS.Game;

namespace Unity.FPS.Gameplay
{
    // Network avatar wrapped around PlayerCharacterController + PlayerWeaponsManager.
    // Owner authority: owner simulates input and sends presentation state to the server.
    // Shooting sends a command and server broadcasts an observer RPC that plays the local-instance
    // fire FX on remote clients.
    public partial class NetworkPlayer : NetworkBehaviour
    {
        /// <summary>
        /// Set in OnStartClient and OnOwnershipClient only for the owned non-bot instance.
        /// OnStopNetwork clears it and raises OnLocalPartyClientChanged with null.
        /// </summary>
        public static NetworkPlayer LocalPartyPlayer { get; private set; }

        [Header("Third person body (visible to others)")]
        public MeshRenderer BodyRenderer;
        public Transform FirstPersonRoot;
        public Material RedMaterial;
        public Material BlueMaterial;
        public bool FriendlyFire;
        /// <summary>
        /// The next OnStartServer reads this and resets it to false, so it affects only one spawn.
        /// </summary>
        public static bool NextSpawnIsPartyLobby;

        /// <summary>
        /// The last crouch state sent. Update sends crouch only when the controller's value differs
        /// from this.
        /// </summary>
        bool m_LastSentCrouch;
        /// <summary>
        /// The unscaled time before which Update skips pitch and animation sends.
        /// </summary>
        float m_NextPresentationSend;
        Health m_Health;
        PlayerCharacterController m_Character;
        PlayerAnimDriver m_AnimDriver;
        PlayerWeaponsManager m_Weapons;
        Collider m_Hitbox;
        bool m_Respawning;
        /// <summary>
        /// The server sets this directly in PushLookPitch. Other instances copy it from the sync
        /// var in OnLookPitchChanged. It is exposed as LookPitch.
        /// </summary>
        float m_RemoteLookPitch;
        /// <summary>
        /// The eye offset and FOV from the last pitch push. Update compares new values against
        /// these to decide whether to send again.
        /// </summary>
        Vector3 m_LastSentEyeOffset;
        float m_LastSentEyeFov;

        // Socket restore after observer spawn
        Transform m_FpSocketOriginalParent;
        Vector3 m_FpSocketOriginalLocalPos;
        Quaternion m_FpSocketOriginalLocalRot;
        /// <summary>
        /// Written by PrepareBot before the spawn, so OnStartServer and IsBot treat the object as a
        /// bot before _isBot has synced.
        /// </summary>
        bool m_PendingBot;
        ArenaTeam m_PendingTeam;
        int m_SpawnSlot;
        bool m_MatchFrozen;
        bool m_ReplayPresentation;
        bool m_PartyLobbyMode;
        /// <summary>
        /// May go below zero. RespawnCountdown clamps what it reports to zero.
        /// </summary>
        float m_RespawnRemaining;
        bool m_IdentityRestored;
        static byte[] s_ReplayAssemble;
        static int s_ReplayAssembleExpected;
        static int s_ReplayChunksRemaining;
        int m_SuspiciousEvents;
        int m_InvalidMovementSamples;
        float m_NextSuspicionLog;
        float m_LastMovementSample;
        float m_LastValidMovementTime;
        float m_MovementExemptUntil;
        float m_LastBodyTouch;
        Vector3 m_LastValidPosition;
        Vector3 m_ObservedVelocity;
        bool m_HasMovementSample;
        int m_ValidatedAirJumps;
        int m_InvalidMovementActions;

        /// <summary>Fires locally after the server broadcasts skins; weapon scripts re-tint on this.</summary>
        public static event Action<NetworkPlayer> OnWeaponSkinsChanged;
        public static event Action<NetworkPlayer> OnNetworkPlayerStarted;
        public static event Action<NetworkPlayer> OnNetworkPlayerStopped;
        public static event Action<NetworkPlayer> OnLocalPartyClientChanged;
        public static event Action<bool> OnLocalReadyChanged;
        public static event Action<NetworkPlayer> OnMatchStatsChanged;
        public static event Action<NetworkPlayer> OnPartyIdentityChanged;
        public static event Action<NetworkPlayer, string> OnCharacterSetupChanged;

        /// <summary>
        /// Read-only view of the static list. OnStartNetwork adds each player once and
        /// OnStopNetwork removes it.
        /// </summary>
        public static IReadOnlyList<NetworkPlayer> ActivePlayers => s_ActivePlayers;

        /// <summary>
        /// Converts the stored local eye offset to world space on every read, so it follows the
        /// player's current transform.
        /// </summary>
        public Vector3 ReplayEyePosition => transform.TransformPoint(m_ReplayEyeOffset);

        public float ReplayEyeFov => m_ReplayEyeFov;

        /// <summary>
        /// Raised in NotifyShot for server-driven bots, with the player, weapon index, shot origin
        /// and shot direction.
        /// </summary>
        public static event Action<NetworkPlayer, int, Vector3, Vector3> ServerShotAccepted;
        public static event Action<NetworkPlayer, string> ServerSuspicion;

        /// <summary>
        /// Returns the cached LocalPartyPlayer if it is still spawned, owned and human. Otherwise
        /// it returns the first matching entry in ActivePlayers, or null if nothing matches, for
        /// example on an instance that owns no human player.
        /// </summary>
        public static NetworkPlayer FindLocalHumanPlayer()
        {
            if (LocalPartyPlayer != null && LocalPartyPlayer.IsSpawned && LocalPartyPlayer.IsOwner && !LocalPartyPlayer.IsBot)
            {
                return LocalPartyPlayer;
            }

            for (int i = 0; i < s_ActivePlayers.Count; i++)
            {
                NetworkPlayer player = s_ActivePlayers[i];
                if (player != null && player.IsSpawned && player.IsOwner && !player.IsBot)
                {
                    return player;
                }
            }

            return null;
        }

        /// <summary>
        /// A negative synced team means unassigned, and Team then reports Red. Callers that must
        /// tell the two apart check HasAssignedTeam.
        /// </summary>
        public ArenaTeam Team => HasAssignedTeam ? (ArenaTeam)_team.Value : ArenaTeam.Red;
        public bool PartyProfileReady { get; set; }

        public bool HasAssignedTeam => _team.Value >= 0;

        public float SyncedHealth => _health.Value;

        public bool IsDead => _isDead.Value;

        /// <summary>
        /// True as soon as PrepareBot has run, even before the synced flag arrives.
        /// </summary>
        public bool IsBot => _isBot.Value || m_PendingBot;

        /// <summary>
        /// A locally simulated instance reads the live controller. All others use the crouch value
        /// synced from the simulator.
        /// </summary>
        public bool IsCrouched => IsLocallySimulated && m_Character != null
            ? m_Character.IsCrouching
            : _crouched.Value;

        /// <summary>
        /// True only for the owner, or for a bot on the server, and false for either while in party
        /// lobby mode. For example, a host-owned human in the lobby returns false, so Update sends
        /// no presentation state for it.
        /// </summary>
        public bool IsLocallySimulated
        {
            get
            {
                if (!IsSpawned) return false;
                if (IsOwner) return !IsPartyLobbyMode;
                if (IsBot && IsServerStarted) return !IsPartyLobbyMode;
                return false;
            }
        }

        public float LookPitch => m_RemoteLookPitch;
        public float AnimSpeed => _animSpeed.Value;
        public bool AnimGrounded => _animGrounded.Value;
        public int WeaponIndex => _weaponIndex.Value;
        public int SpawnSlot => _spawnSlot.Value;
        public bool IsReplayPresentation => m_ReplayPresentation;
        public bool IsPartyLobbyMode => _partyLobby.Value;
        public bool IsReady => _isReady.Value;
        public float RespawnCountdown => Mathf.Max(0f, m_RespawnRemaining);

        /// <summary>
        /// An empty or null synced name shows as "Player".
        /// </summary>
        public string DisplayName => string.IsNullOrEmpty(_displayName.Value) ? "Player" : _displayName.Value;
        public ulong SteamIdValue => _steamId.Value;
        /// <summary>
        /// Zero means no party id was set, so the Steam id is used instead.
        /// </summary>
        public ulong MatchPartyId => _matchPartyId.Value == 0 ? SteamIdValue : _matchPartyId.Value;
        public int Kills => _kills.Value;
        public int Goals => _goals.Value;
        public int Deaths => _deaths.Value;
        public int Assists => _assists.Value;
        public int Saves => _saves.Value;
        /// <summary>
        /// Never null: a missing setup reads as an empty string.
        /// </summary>
        public string CharacterSetupJson => m_CharacterSetupJson ?? string.Empty;

        /// <summary>
        /// The longest display name accepted, in characters.
        /// </summary>
        const int k_MaxDisplayNameLength = 32;
        /// <summary>
        /// 16 * 1024 = 16384 characters of character-setup JSON.
        /// </summary>
        const int k_MaxCharacterSetupLength = 16 * 1024;

        public override void OnStartNetwork()
        {
            // Guards against adding the same player twice if network start runs more than once.
            if (!s_ActivePlayers.Contains(this)) s_ActivePlayers.Add(this);

            m_Health = GetComponent<Health>();
            m_Character = GetComponent<PlayerCharacterController>();
            m_AnimDriver = GetComponent<PlayerAnimDriver>();
            m_Weapons = GetComponent<PlayerWeaponsManager>();

            // Falls back to a child named "Capsule" when no body renderer is assigned. That
            // renderer is then hidden, because the animation driver's body is shown instead.
            if (BodyRenderer == null)
            {
                Transform cap = transform.Find("Capsule");
                if (cap != null) BodyRenderer = cap.GetComponent<MeshRenderer>();
            }
            if (BodyRenderer != null) BodyRenderer.enabled = false;

            if (FirstPersonRoot == null)
            {
                Transform fp = transform.Find("FirstPersonSocket");
                if (fp != null) FirstPersonRoot = fp;
            }
            // Disables the capsule's renderer and collider and leaves m_Hitbox null.
            EnsureHitbox();

            if (m_AnimDriver != null)
            {
                m_AnimDriver.HideCapsuleMesh();
            }

            // The team change refreshes the outline. The bot flag change re-runs ApplyOwnership,
            // because IsLocallySimulated depends on IsBot.
            _team.OnChange += (_, _, _) => { if (m_AnimDriver != null) m_AnimDriver.RefreshTeamOutline(); };
            _health.OnChange += OnHealthChanged;
            _isDead.OnChange += OnDeadChanged;
            _lookPitch.OnChange += OnLookPitchChanged;
            _weaponIndex.OnChange += OnWeaponIndexChanged;
            _isBot.OnChange += (_, _, _) => ApplyOwnership();
            _isReady.OnChange += OnReadyChanged;
            _partyLobby.OnChange += OnPartyLobbyChanged;
            _lobbyPos.OnChange += OnLobbyPoseChanged;
            _lobbyRot.OnChange += OnLobbyPoseChanged;
            _displayName.OnChange += (_, _, _) =>
            {
                PlayerNameTag tag = GetComponent<PlayerNameTag>();
                if (tag != null) tag.Refresh();
                OnPartyIdentityChanged?.Invoke(this);
            };
            _steamId.OnChange += (_, _, _) => OnPartyIdentityChanged?.Invoke(this);
            _kills.OnChange += (_, _, _) => OnMatchStatsChanged?.Invoke(this);
            _assists.OnChange += (prev, next, asServer) =>
            {
                OnMatchStatsChanged?.Invoke(this);
                RaiseStatFeed(MatchFeedKind.Assist, prev, next, asServer);
            };
            _saves.OnChange += (prev, next, asServer) =>
            {
                OnMatchStatsChanged?.Invoke(this);
                RaiseStatFeed(MatchFeedKind.Save, prev, next, asServer);
            };
            _goals.OnChange += (_, _, _) => OnMatchStatsChanged?.Invoke(this);
            _deaths.OnChange += (_, _, _) => OnMatchStatsChanged?.Invoke(this);
            // Seeds the pitch from the current synced value, so a late joiner has a pose before
            // the first change arrives.
            m_RemoteLookPitch = _lookPitch.Value;

            if (m_Health != null)
            {
                m_Health.OnDie += OnLocalHealthDied;
                // Only the server revives the player and writes health. Clients receive health
                // through the sync var.
                if (IsServerStarted)
                {
                    m_Health.Revive(-1f);
                    _health.Value = m_Health.MaxHealth;
                }
            }
        }

        /// <summary>
        /// Raises OnLocalReadyChanged only for the human owner's own instance. The name tag
        /// refreshes on every instance.
        /// </summary>
        void OnReadyChanged(bool prev, bool next, bool asServer)
        {
            if (IsOwner && !IsBot)
            {
                OnLocalReadyChanged?.Invoke(next);
            }
            PlayerNameTag tag = GetComponent<PlayerNameTag>();
            if (tag != null) tag.Refresh();
        }

        void OnPartyLobbyChanged(bool prev, bool next, bool asServer)
        {
            m_PartyLobbyMode = next;
            // The lobby pose is applied only before the match starts. ApplyOwnership runs on every
            // change because local simulation is turned off in lobby mode.
            if (next && !PartySession.MatchStarted) ApplyLobbyPoseFromSync();
            ApplyOwnership();
        }

        /// <summary>
        /// Position and rotation sync vars have different value types, hence two overloads. Both
        /// ignore changes outside lobby mode.
        /// </summary>
        void OnLobbyPoseChanged(Vector3 prev, Vector3 next, bool asServer)
        {
            if (IsPartyLobbyMode) ApplyLobbyPoseFromSync();
        }

        void OnLobbyPoseChanged(Quaternion prev, Quaternion next, bool asServer)
        {
            if (IsPartyLobbyMode) ApplyLobbyPoseFromSync();
        }

        public override void OnStopNetwork()
        {
            s_ActivePlayers.Remove(this);
            if (m_Health != null) m_Health.OnDie -= OnLocalHealthDied;
            if (LocalPartyPlayer == this)
            {
                LocalPartyPlayer = null;
                OnLocalPartyClientChanged?.Invoke(null);
            }
            OnNetworkPlayerStopped?.Invoke(this);
        }

        /// <summary>
        /// Must be called before the object spawns on the server so OnStartServer sees
        /// m_PendingBot. The spawn slot also chooses the bot's name and weapon.
        /// </summary>
        public void PrepareBot(ArenaTeam team, int spawnSlot)
        {
            m_PendingBot = true;
            m_PendingTeam = team;
            m_SpawnSlot = spawnSlot;
        }

        /// <summary>
        /// Server only. Affiliation is team plus one, so team 0 gets affiliation 1. It disables the
        /// network animator and marks input as bot-driven. It then places the bot at its team spawn
        /// and locks a weapon slot chosen by the spawn slot.
        /// </summary>
        public void FinishBotSetup()
        {
            if (!IsServerStarted) return;
            _isBot.Value = true;
            _team.Value = (int)m_PendingTeam;
            _spawnSlot.Value = m_SpawnSlot;
            AssignPlaceholderDisplayName();
            Actor actor = GetComponent<Actor>();
            if (actor != null) actor.Affiliation = _team.Value + 1;
            if (GetComponent<ArenaBotBrain>() == null) gameObject.AddComponent<ArenaBotBrain>();
            FishNet.Component.Animating.NetworkAnimator anim = GetComponent<FishNet.Component.Animating.NetworkAnimator>();
            if (anim != null) anim.enabled = false;
            PlayerInputHandler input = GetComponent<PlayerInputHandler>();
            if (input != null) input.BotDriven = true;
            TeleportToTeamSpawn(true);
            ApplyOwnership();
            AssignBotWeapon();
        }

        /// <summary>
        /// Keeps any existing name. Otherwise it tries, in order: a name saved for the owner's
        /// client id, a bot name chosen by spawn slot, then a numbered "Player N". With four bot
        /// names, slot -5 gives |-5| % 4 = 1.
        /// </summary>
        void AssignPlaceholderDisplayName()
        {
            if (!IsServerStarted) return;
            if (!string.IsNullOrEmpty(_displayName.Value)) return;
            if (Owner != null && Owner.IsValid && PartySession.TryGetSavedDisplayName(Owner.ClientId, out string restored))
            {
                _displayName.Value = restored;
                return;
            }

            if (IsBot || m_PendingBot)
            {
                int n = Mathf.Abs(m_SpawnSlot) % BotNames.Length;
                _displayName.Value = BotNames[n];
                return;
            }

            // The static counter is post-incremented, so the next human receives the following
            // number.
            _displayName.Value = "Player " + (s_NextHumanPlayerNumber++);
        }

        /// <summary>
        /// Uses 3 as the slot count when there is no starting weapons list or it is empty. For
        /// example, slot 4 with three weapons locks slot 4 % 3 = 1.
        /// </summary>
        void AssignBotWeapon()
        {
            if (m_Weapons == null) m_Weapons = GetComponent<PlayerWeaponsManager>();
            if (m_Weapons == null) return;
            int count = m_Weapons.StartingWeapons != null ? m_Weapons.StartingWeapons.Count : 0;
            if (count <= 0) count = 3;
            int pick = Mathf.Abs(m_SpawnSlot) % count;
            m_Weapons.LockWeaponSlot(pick);
        }

        /// <summary>
        /// On the server it changes the bot manager directly. A client sends the request through
        /// ServerSetBotsFill. Unspawned players do nothing.
        /// </summary>
        public void RequestBotsFill(bool enabled)
        {
            if (!IsSpawned) return;
            if (IsServerStarted)
            {
                ArenaBotManager.EnsureExists().SetFillEnabled(enabled);
                return;
            }
            ServerSetBotsFill(enabled);
        }

        /// <summary>
        /// Respawn ticking and server movement sampling run for every instance before the early
        /// return, so they still work for remote or dead players.
        /// </summary>
        void Update()
        {
            TickRespawn();
            if (IsServerStarted) SampleMovement();
            if (!IsLocallySimulated || m_Character == null || _isDead.Value || m_MatchFrozen) return;

            // Crouch is sent only on change. The host writes the sync var itself, and a client
            // asks the server.
            if (m_Character.IsCrouching != m_LastSentCrouch)
            {
                m_LastSentCrouch = m_Character.IsCrouching;
                if (IsServerStarted) _crouched.Value = m_LastSentCrouch;
                else ServerSetCrouched(m_LastSentCrouch);
            }

            // Don't spam sync vars every frame. ~20 Hz is plenty for remote poses.
            if (Time.unscaledTime < m_NextPresentationSend)
            {
                return;
            }

            // A 0.05 s gap allows at most 20 pitch/animation sends per second.
            m_NextPresentationSend = Time.unscaledTime + 0.05f;

            // Forward look pitch so remote clients can point their third-person body up/down.
            float pitch = m_Character.CameraVerticalAngle;
            Camera localCamera = m_Character.PlayerCamera;
            // Without a camera, it uses an eye 1.6 units above the origin and a 75° FOV.
            Vector3 eyeOffset = localCamera != null
                ? transform.InverseTransformPoint(localCamera.transform.position)
                : new Vector3(0f, 1.6f, 0f);
            float eyeFov = localCamera != null ? localCamera.fieldOfView : 75f;
            // Sends when pitch moves more than 0.5° from either the synced or the applied value.
            // It also sends when the eye moves more than 1.5 cm (0.000225 is 0.015 squared) or the
            // FOV changes by more than 0.1°.
            if (Mathf.Abs(pitch - _lookPitch.Value) > 0.5f ||
                Mathf.Abs(pitch - m_RemoteLookPitch) > 0.5f ||
                (eyeOffset - m_LastSentEyeOffset).sqrMagnitude > 0.000225f ||
                Mathf.Abs(eyeFov - m_LastSentEyeFov) > 0.1f)
            {
                // The last-sent values are updated even when pitch alone triggered the send.
                m_LastSentEyeOffset = eyeOffset;
                m_LastSentEyeFov = eyeFov;
                PushLookPitch(pitch, eyeOffset, eyeFov);
            }

            // Forward horizontal speed + grounded so the remote body plays run/idle/jump.
            Vector3 horiz = Vector3.ProjectOnPlane(m_Character.CharacterVelocity, Vector3.up);
            // Vertical velocity is removed, so falling or jumping does not count as running speed.
            float speed = horiz.magnitude;
            bool grounded = m_Character.IsGrounded;
            // A speed change of 0.05 or less is not sent unless the grounded state flips.
            if (Mathf.Abs(speed - _animSpeed.Value) > 0.05f || grounded != _animGrounded.Value)
            {
                PushAnimState(speed, grounded);
            }
        }

        /// <summary>
        /// The host writes the animation sync vars directly. A client sends them to the server by
        /// RPC.
        /// </summary>
        void PushAnimState(float speed, bool grounded)
        {
            if (IsServerStarted)
            {
                _animSpeed.Value = speed;
                _animGrounded.Value = grounded;
            }
            else
            {
                ServerSetAnimState(speed, grounded);
            }
        }

        /// <summary>
        /// On the server it stores the replay eye, clamps pitch to ±89°, writes the sync var and
        /// the local copy, and also sends pitch to observers by RPC. A client forwards the raw
        /// values to the server.
        /// </summary>
        void PushLookPitch(float pitch, Vector3 eyeOffset, float fov)
        {
            if (IsServerStarted)
            {
                StoreReplayEye(eyeOffset, fov);
                pitch = Mathf.Clamp(pitch, -89f, 89f);
                _lookPitch.Value = pitch;
                m_RemoteLookPitch = pitch;
                ObserversSetLookPitch(pitch);
            }
            else
            {
                ServerSetLookPitch(pitch, eyeOffset, fov);
            }
        }

        /// <summary>
        /// Drops the sample if any component or the FOV is NaN or infinite. Otherwise it clamps: an
        /// offset of (0, 3.2, 0.9) becomes (0, 2.8, 0.5), and a FOV of 120 becomes 110.
        /// </summary>
        void StoreReplayEye(Vector3 offset, float fov)
        {
            if (!float.IsFinite(offset.x) || !float.IsFinite(offset.y) || !float.IsFinite(offset.z) || !float.IsFinite(fov))
            {
                return;
            }
            m_ReplayEyeOffset = new Vector3(
                Mathf.Clamp(offset.x, -0.5f, 0.5f),
                Mathf.Clamp(offset.y, 0.35f, 2.8f),
                Mathf.Clamp(offset.z, -0.5f, 0.5f));
            m_ReplayEyeFov = Mathf.Clamp(fov, 30f, 110f);
        }

        void OnLookPitchChanged(float prev, float next, bool asServer)
        {
            // Server (possibly the local client in host mode) already has the value.
            if (asServer) return;
            m_RemoteLookPitch = next;
        }

        void OnWeaponIndexChanged(int prev, int next, bool asServer)
        {
            // Owner (and the server in a headless setup) already drive their own weapons;
            // clients running this instance remotely need to equip the matching prefab.
            if (IsOwner || IsLocallySimulated) return;
            ApplyRemoteWeapon(next);
        }

        /// <summary>
        /// Negative indices are ignored. The owner skips the send only when the index matches both
        /// the last one sent and the synced value. A server bot writes the sync var when it changed
        /// and always also sends the index to observers.
        /// </summary>
        public void NotifyWeaponIndex(int index)
        {
            if (!IsSpawned || index < 0) return;

            if (IsOwner)
            {
                if (index == m_LastNotifiedWeapon && _weaponIndex.Value == index) return;
                m_LastNotifiedWeapon = index;
                ServerSetWeaponIndex(index);
                return;
            }

            if (IsServerStarted && IsBot)
            {
                if (_weaponIndex.Value != index) _weaponIndex.Value = index;
                ObserversSetWeaponIndex(index);
            }
        }

        /// <summary>
        /// Only remote copies equip from the synced index. Instances that drive their own weapons
        /// return early.
        /// </summary>
        void ApplyRemoteWeapon(int index)
        {
            if (IsOwner || IsLocallySimulated) return;
            if (m_Weapons == null) m_Weapons = GetComponent<PlayerWeaponsManager>();
            if (m_Weapons == null) return;
            // Remote clone has no registered inventory; lazy-spawn before switching.
            m_Weapons.EnsureInventorySpawned();
            m_Weapons.EquipSlotImmediate(index);
            PlayerHandWeaponAttach attach = GetComponent<PlayerHandWeaponAttach>();
            // Asks the hand attachment to refresh, so the newly equipped weapon follows the remote
            // body's hand.
            if (attach != null) attach.QueueRefresh();
        }

        /// <summary>
        /// Takes the index from the active weapon. It falls back to the synced index when there is
        /// no weapons manager or the active index is negative.
        /// </summary>
        public void NotifyShot()
        {
            if (!IsSpawned) return;
            int index = m_Weapons != null ? m_Weapons.ActiveWeaponIndex : _weaponIndex.Value;
            if (index < 0) index = _weaponIndex.Value;

            if (IsOwner)
            {
                WeaponController weapon = m_Weapons != null ? m_Weapons.GetActiveWeapon() : null;
                Camera camera = m_Weapons != null ? m_Weapons.WeaponCamera : null;
                if (weapon != null && camera != null)
                {
                    // Local shot already fired; send the shot data to the server.
                    MatchNetworkDiagnostics.Instance?.LocalShot();
                    // Sends the weapon's last shot origin, direction, charge and sequence, along
                    // with the weapon camera's position and forward.
                    ServerShootFx(index, weapon.LastShotOrigin, weapon.LastShotDirection, weapon.LastShotCharge, camera.transform.position, camera.transform.forward, weapon.LastShotSequence);
                }
                return;
            }

            // Server-driven bot shots run here; broadcast FX to everyone else.
            if (IsServerStarted && IsBot)
            {
                WeaponController weapon = m_Weapons != null ? m_Weapons.GetActiveWeapon() : null;
                // Bot shots go to ServerShotAccepted subscribers before the fire effects go out to
                // observers.
                if (weapon != null) ServerShotAccepted?.Invoke(this, index, weapon.LastShotOrigin, weapon.LastShotDirection);
                ObserversShootFx(index);
            }
        }

        /// <summary>
        /// Does nothing when there is no "Capsule" child.
        /// </summary>
        void EnsureHitbox()
        {
            // Disable the capsule's mesh and collider.
            Transform capsule = transform.Find("Capsule");
            if (capsule == null) return;

            MeshRenderer cap = capsule.GetComponent<MeshRenderer>();
            if (cap != null) cap.enabled = false;

            CapsuleCollider col = capsule.GetComponent<CapsuleCollider>();
            if (col != null) col.enabled = false;
            m_Hitbox = null;
        }

        public override void OnStartServer()
        {
            m_IdentityRestored = false;
            // Lobby mode applies when the one-shot flag is set, or a party session is active and
            // its match has not started.
            bool lobby = NextSpawnIsPartyLobby ||
                (PartySession.IsActive && !PartySession.MatchStarted);
            NextSpawnIsPartyLobby = false;
            m_PartyLobbyMode = lobby;
            _partyLobby.Value = lobby;

            if (m_PendingBot)
            {
                _isBot.Value = true;
                _team.Value = (int)m_PendingTeam;
                _spawnSlot.Value = m_SpawnSlot;
            }
            else if (lobby)
            {
                // Humans start with no team (-1) and slot 0 in both lobby and match.
                _team.Value = -1;
                _spawnSlot.Value = 0;
            }
            else
            {
                _team.Value = -1;
                _spawnSlot.Value = 0;
            }

            AssignPlaceholderDisplayName();

            Actor actor = GetComponent<Actor>();
            // Affiliation 0 in the lobby. Otherwise it is team plus one, which is 0 for an
            // unassigned human.
            if (actor != null) actor.Affiliation = lobby ? 0 : (_team.Value + 1);
            if (m_Health != null)
            {
                m_Health.Revive(-1f);
                _health.Value = m_Health.MaxHealth;
            }
            // Every server start resets alive, not-ready and all match stats to zero.
            _isDead.Value = false;
            _isReady.Value = false;
            _kills.Value = 0;
            _goals.Value = 0;
            _deaths.Value = 0;
            _assists.Value = 0;
            _saves.Value = 0;

            // Place pending bots at their team spawn.
            if (m_PendingBot) TeleportToTeamSpawn(false);

            // Only a human joining a match while bot fill is on tells the bot manager the roster
            // changed.
            if (!m_PendingBot && !lobby && ArenaBotManager.Instance != null && ArenaBotManager.Instance.FillEnabled)
            {
                ArenaBotManager.Instance.OnHumanRosterChanged();
            }
        }

        public override void OnStopServer()
        {
            MatchSocialSession.Instance?.PlayerDisconnected(this);
            // A disconnect is remembered only for a human with a team, in a started match, outside
            // lobby and practice.
            if (!PartySession.MatchStarted || IsBot || IsPartyLobbyMode || !HasAssignedTeam || PracticeSession.IsActive)
            {
                return;
            }
            // The owner counts as gone when its connection is null or no longer active. A
            // still-active connection records nothing.
            bool offline = Owner == null || !Owner.IsActive;
            if (!offline)
            {
                return;
            }
            // When ConsumeLeaving returns true for this Steam id, no disconnect is remembered or
            // announced.
            if (MatchRosterState.ConsumeLeaving(SteamIdValue))
            {
                return;
            }
            MatchRosterState.RememberDisconnectedPlayer(this);
            MatchSocialSession.Instance?.Announce(DisplayName + " disconnected");
        }

        public override void OnStartClient()
        {
            // Records when the client side started, using unscaled time.
            m_ClientStartedAt = Time.unscaledTime;
            m_PartyLobbyMode = _partyLobby.Value;
            if (IsPartyLobbyMode)
            {
                // In lobby mode the body is created and the synced lobby pose applied as soon as
                // the client starts.
                if (m_AnimDriver != null) m_AnimDriver.EnsureBody();
                ApplyLobbyPoseFromSync();
            }
            if (IsOwner && !IsBot)
            {
                LocalPartyPlayer = this;
                OnLocalPartyClientChanged?.Invoke(this);
            }
            OnNetworkPlayerStarted?.Invoke(this);
            // Ownership is applied again by a coroutine as well as in OnOwnershipClient.
            StartCoroutine(ApplyOwnershipAfterStart());
        }

        // Owner can resolve a frame after StartClient.
        public override void OnOwnershipClient(NetworkConnection prevOwner)
        {
            // Only an owned human instance takes the local slot. The check against the current
            // value stops the event from firing twice after OnStartClient has already set it.
            if (IsOwner && !IsBot && LocalPartyPlayer != this)
            {
                LocalPartyPlayer = this;
                OnLocalPartyClientChanged?.Invoke(this);
            }
            ApplyOwnership();
        }
    }
}
