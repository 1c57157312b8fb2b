/*
 * Handles a networked player's identity, cosmetic, respawn, knockback and movement messages.
 * Client requests pass a per-kind rate check and sanitizing before they change replicated state,
 * and results go back out to observers or to the owner. Requests that would let a client drive
 * ball or player impulses are only recorded as suspicion. The server re-checks each jump against
 * ground, air-jump count and wall contact. Repeated failures move the owner back to the last valid
 * position.
 */
using Unity.FPS.Game;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;
using FishNet.Managing;

namespace Unity.FPS.Gameplay
{
    public partial class NetworkPlayer : NetworkBehaviour
    {
        /// <summary>
        /// Server-side state for one weapon index, stored in m_ShotBudgets and created with full
        /// ammo the first time that weapon begins charging.
        /// </summary>
        sealed class ShotBudget
        {
            public float Ammo;
            public float Last = -100f;
            public float Updated;
            public float ChargeStarted = -1f;
            public float FireCredit = 2f;
            public float CreditUpdated;
            public uint Sequence;
        }
        /// <summary>
        /// Categories passed to RpcAllowed; Count comes after the real kinds, so its value equals
        /// their number (6).
        /// </summary>
        enum RpcKind
        {
            Presentation,
            Crouch,
            Weapon,
            Identity,
            Cosmetic,
            Ready,
            Count,
        }
        /// <summary>
        /// Bots, and servers that require verified players, ignore client-chosen names. A name that
        /// sanitizes to empty is dropped and the previous name stays.
        /// </summary>
        [ServerRpc(RunLocally = true)]
        void Cmd_SetDisplayName(string name)
        {
            if (!RpcAllowed(RpcKind.Identity)) return;
            if (IsBot || VerifiedServerPlayers.Required) return;
            name = SanitizeDisplayName(name);
            if (name.Length == 0) return;
            _displayName.Value = name;
        }
        [ServerRpc]
        void Cmd_SetSteamIdentity(string name, ulong steamId)
        {
            if (!RpcAllowed(RpcKind.Identity)) return;
            // The sanitized name and the claimed id are both handed to ServerRestoreIdentity,
            // which decides what is kept.
            ServerRestoreIdentity(SanitizeDisplayName(name), steamId);
        }
        [ServerRpc]
        void Cmd_SetCharacterSetup(string json)
        {
            if (!RpcAllowed(RpcKind.Cosmetic)) return;
            if (IsBot) return;
            // Null is treated as empty so the length check and comparison below cannot fail.
            if (json == null) json = string.Empty;
            if (json.Length > k_MaxCharacterSetupLength)
            {
                RecordSuspicion("oversized character setup");
                return;
            }
            // An unchanged setup is skipped, so no redundant buffered broadcast is sent.
            if (m_CharacterSetupJson == json) return;
            m_CharacterSetupJson = json;
            ObserversSetCharacterSetup(json);
        }

        /// <summary>
        /// BufferLast means clients that join later still receive the latest setup.
        /// </summary>
        [ObserversRpc(ExcludeOwner = false, RunLocally = false, BufferLast = true)]
        void ObserversSetCharacterSetup(string json)
        {
            m_CharacterSetupJson = json ?? string.Empty;
            OnCharacterSetupChanged?.Invoke(this, m_CharacterSetupJson);
        }
        /// <summary>
        /// Re-enables transform sync before the teleport, then forces a send so the new position
        /// goes out at once. Buffered so late joiners see the last respawn.
        /// </summary>
        [ObserversRpc(ExcludeOwner = false, RunLocally = false, BufferLast = true)]
        void ObserversRespawnAt(Vector3 position, Quaternion rotation, float health)
        {
            m_ReplayPresentation = false;
            var networkTransform = GetComponent<FishNet.Component.Transforming.NetworkTransform>();
            if (networkTransform != null) networkTransform.enabled = true;
            if (m_Health != null) m_Health.Revive(health);
            if (m_Character != null) m_Character.ReviveFromArena();
            ApplyTeleportLocal(position, rotation);
            ForceNetworkTransformSend();
            ApplyOwnership();
        }
        [ServerRpc]
        void ServerVoteReplaySkip(int sequence)
        {
            if (!RpcAllowed(RpcKind.Ready)) return;
            FootballGameManager.Instance?.ServerVoteReplaySkip(this, sequence);
        }
        [ServerRpc]
        void ServerBallShot(Vector3 velocity, float damage)
        {
            // The client's velocity and damage are not used; the request only raises suspicion.
            RecordSuspicion("client ball impulse request");
        }
        [ServerRpc]
        void ServerRequestPlayerKnockback(NetworkPlayer victim, Vector3 velocity)
        {
            RecordSuspicion("client knockback request");
        }
        [ObserversRpc(ExcludeOwner = false, RunLocally = false)]
        void ObserversApplyKnockback(Vector3 velocity, float momentumSeconds)
        {
            // Applied only on the owning client, or on the server for a bot. Dead players ignore
            // knockback.
            if (!IsOwner && (!IsBot || !IsServerStarted) || _isDead.Value) return;
            if (m_Character == null) m_Character = GetComponent<PlayerCharacterController>();
            if (m_Character != null) m_Character.AddExplosionImpulse(velocity, momentumSeconds);
        }
        [ServerRpc]
        void ServerBallBodyHit(Vector3 playerVelocity, Vector3 moveDirection, float bodyHitForce)
        {
            // The client's velocities and force are ignored; ValidateBodyTouch makes its own
            // check.
            ValidateBodyTouch();
        }
        [ServerRpc]
        void ServerBeginCharge(int index)
        {
            if (_isDead.Value || m_MatchFrozen || m_PartyLobbyMode || FootballGameManager.Instance == null || FootballGameManager.Instance.IsPlayFrozen || m_Weapons == null || index < 0 || index >= m_Weapons.StartingWeapons.Count) return;
            var weapon = m_Weapons.StartingWeapons[index];
            if (weapon == null || weapon.ShootType != WeaponShootType.Charge) return;
            // A missing budget is created here, so charging a weapon for the first time starts it
            // with full ammo.
            if (!m_ShotBudgets.TryGetValue(index, out var budget)) m_ShotBudgets[index] = budget = new ShotBudget { Ammo = weapon.MaxAmmo, Updated = Time.time };
            budget.ChargeStarted = Time.time;
        }
        [ServerRpc]
        void ServerMovementJump(int kind, Vector3 normal)
        {
            // Jumps for locally simulated players are not validated here.
            if (IsLocallySimulated) return;
            bool ok = m_Character != null && !_isDead.Value && !m_MatchFrozen && !m_PartyLobbyMode && Finite(normal);
            float now = Time.unscaledTime;
            // The air-jump counter resets only when the player is near ground and more than 0.2 s
            // have passed since the last accepted jump.
            if (ok && now - m_LastValidatedJump > 0.2f && NearGround()) m_ValidatedAirJumps = 0;
            // Kind 0 is a ground jump, 1 an air jump and 2 a wall jump; any other value fails.
            if (ok && kind == 0) ok = NearGround() && now - m_LastValidatedJump > 0.10f;
            else if (ok && kind == 1)
            {
                // With ExtraJumps = 1, the first air jump passes (0 < 1) and a second before a
                // reset fails (1 < 1).
                ok = m_ValidatedAirJumps < Mathf.Max(0, m_Character.ExtraJumps);
                if (ok) m_ValidatedAirJumps++;
            }
            else if (ok && kind == 2)
            {
                // Allows 0.04 s of slack on the wall-jump interval.
                ok = m_Character.CanWallJump && normal.sqrMagnitude > 0.5f && now - m_LastValidatedWall >= m_Character.MinWallJumpInterval - 0.04f;
                bool contact = false;
                if (ok)
                {
                    // Casts 1.5 units from one unit above the player, against the direction of the
                    // claimed normal, to confirm a real wall.
                    var hits = Physics.RaycastAll(transform.position + Vector3.up, -normal.normalized, 1.5f, m_Character.WallCheckLayers, QueryTriggerInteraction.Ignore);
                    for (int i = 0; i < hits.Length; i++)
                    {
                        var hit = hits[i];
                        // The hit must not be the player's own hierarchy and must be steep enough.
                        // Its normal must also lie within 60° of the claimed one (dot > 0.5).
                        if (!hit.transform.IsChildOf(transform) && Mathf.Abs(hit.normal.y) <= m_Character.MaxWallSlopeDot && Vector3.Dot(hit.normal, normal.normalized) > 0.5f) { contact = true; break; }
                    }
                }
                ok &= contact;
                if (ok) { m_LastValidatedWall = now; m_ValidatedAirJumps = 0; }
            }
            else ok = false;
            if (ok)
            {
                m_LastValidatedJump = now;
                // Each accepted jump cancels one earlier failure.
                m_InvalidMovementActions = Mathf.Max(0, m_InvalidMovementActions - 1);
                return;
            }
            RecordSuspicion("invalid jump count, cooldown or wall contact");
            // Four net failures trigger a correction, but only once a valid position exists and
            // the exemption window has ended.
            if (++m_InvalidMovementActions >= 4 && m_HasMovementSample && now >= m_MovementExemptUntil)
            {
                if (Owner != null && Owner.IsActive) TargetCorrectMovement(Owner, m_LastValidPosition);
                m_InvalidMovementActions = 0;
            }
        }
        [TargetRpc]
        void TargetGrantJetpack(NetworkConnection target, float duration)
        {
            var jetpack = GetComponent<Jetpack>();
            if (jetpack == null) return;
            // A positive duration grants a timed unlock; otherwise TryUnlock is used.
            if (duration > 0f) jetpack.GrantTimedUnlock(duration);
            else jetpack.TryUnlock();
        }
        [TargetRpc]
        void TargetCorrectMovement(NetworkConnection target, Vector3 position)
        {
            // The distance is measured before the teleport, while transform.position still holds
            // the uncorrected spot.
            MatchNetworkDiagnostics.Instance?.MovementCorrected(Vector3.Distance(position, transform.position));
            ApplyTeleportLocal(position, transform.rotation);
            ForceNetworkTransformSend();
        }
    }
}
