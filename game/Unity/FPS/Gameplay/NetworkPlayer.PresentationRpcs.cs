/*
 * Handles presentation requests from the owning client (weapon skins, crouch, look pitch,
 * animation state, weapon index and shot effects) on the server. Each handler first passes a
 * per-kind RpcAllowed check, then drops bad input, writes the synced fields and relays to other
 * clients through an observers RPC. Observer RPCs marked BufferLast replay the latest value to
 * clients that join later, and ExcludeOwner ones skip the sending player.
 */
using System;
using System.Runtime.CompilerServices;
using FishNet.Component.Animating;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Connection;
using FishNet.Managing.Timing;
using UnityEngine;
using Unity.FPS.Game;

namespace Unity.FPS.Gameplay
{
    public partial class NetworkPlayer : NetworkBehaviour
    {
        [ServerRpc(RequireOwnership = true)]
        public void Cmd_SetWeaponSkins(string loadout)
        {
            if (!RpcAllowed(RpcKind.Cosmetic)) return;
            // Bots, null loadouts and strings longer than 128 characters are dropped before
            // normalization runs.
            if (IsBot || loadout == null || loadout.Length > 128) return;
            loadout = WeaponSkinCatalog.NormalizeLoadout(loadout);
            // The comparison uses the normalized string, so a request that normalizes to the
            // current loadout is not broadcast again.
            if (loadout == WeaponSkinLoadout) return;
            ObserversSetWeaponSkins(loadout);
        }

        /// <summary>
        /// RunLocally makes the server run this body too, so its own WeaponSkinLoadout and the
        /// OnWeaponSkinsChanged listeners stay in step with the clients.
        /// </summary>
        [ObserversRpc(BufferLast = true, RunLocally = true)]
        private void ObserversSetWeaponSkins(string loadout)
        {
            WeaponSkinLoadout = loadout;
            OnWeaponSkinsChanged?.Invoke(this);
        }

        /// <summary>
        /// A client asking for bot fill changes nothing here and is only recorded as suspicion.
        /// </summary>
        [ServerRpc(RequireOwnership = true)]
        public void ServerSetBotsFill(bool enabled) => RecordSuspicion("client bot fill request");

        [ServerRpc(RequireOwnership = true)]
        public void ServerSetCrouched(bool value)
        {
            if (!RpcAllowed(RpcKind.Crouch)) return;
            // Crouch requests are ignored while the player is dead or the match is frozen.
            if (_isDead.Value || m_MatchFrozen) return;
            _crouched.Value = value;
        }

        [ServerRpc(RequireOwnership = true)]
        public void ServerSetLookPitch(float pitch, Vector3 eyeOffset, float fov)
        {
            if (!RpcAllowed(RpcKind.Presentation)) return;
            // This check has to come before the clamp, because Mathf.Clamp lets NaN through
            // unchanged.
            if (float.IsNaN(pitch) || float.IsInfinity(pitch)) return;
            StoreReplayEye(eyeOffset, fov);
            // A pitch of 120 becomes 89, and -95 becomes -89.
            pitch = Mathf.Clamp(pitch, -89f, 89f);
            _lookPitch.Value = pitch;
            m_RemoteLookPitch = pitch;
            ObserversSetLookPitch(pitch);
        }

        [ObserversRpc(BufferLast = true, ExcludeOwner = true)]
        private void ObserversSetLookPitch(float pitch)
        {
            // The pitch is clamped again on receipt, so observers keep the same ±89 range.
            m_RemoteLookPitch = Mathf.Clamp(pitch, -89f, 89f);
        }

        [ServerRpc(RequireOwnership = true)]
        public void ServerSetAnimState(float speed, bool grounded)
        {
            if (!RpcAllowed(RpcKind.Presentation)) return;
            if (float.IsNaN(speed) || float.IsInfinity(speed)) return;
            // A speed of -5 becomes 0, and 300 becomes 250.
            _animSpeed.Value = Mathf.Clamp(speed, 0f, 250f);
            _animGrounded.Value = grounded;
        }

        [ServerRpc(RequireOwnership = true)]
        public void ServerSetWeaponIndex(int index)
        {
            if (!RpcAllowed(RpcKind.Weapon)) return;
            // The index has to fall inside StartingWeapons, so with three weapons only 0 to 2 are
            // accepted.
            if (m_Weapons == null || index < 0 || index >= m_Weapons.StartingWeapons.Count) return;
            if (_weaponIndex.Value != index) _weaponIndex.Value = index;

            // Observers are sent the index even when the synced value did not change.
            ObserversSetWeaponIndex(index);
        }

        [ObserversRpc(BufferLast = true, ExcludeOwner = true)]
        private void ObserversSetWeaponIndex(int index)
        {
            ApplyRemoteWeapon(index);
        }

        [ServerRpc(RequireOwnership = true)]
        public void ServerShootFx(
            int weaponIndex,
            Vector3 origin,
            Vector3 direction,
            float charge,
            Vector3 cameraPosition,
            Vector3 cameraForward,
            uint sequence)
        {
            // Every received shot is counted with its sequence before validation, so shots that
            // are later rejected still show up in diagnostics.
            MatchNetworkDiagnostics.Instance?.ShotReceived(Owner, sequence);
            if (!ValidateAndSimulateShot(
                    weaponIndex, origin, direction, charge,
                    cameraPosition, cameraForward, sequence))
                return;
            // A result of None is only recorded once validation has passed.
            MatchNetworkDiagnostics.Instance?.ShotResult(Owner, ShotRejection.None);
            ServerShotAccepted?.Invoke(this, weaponIndex, cameraPosition, cameraForward);
            if (_weaponIndex.Value != weaponIndex) _weaponIndex.Value = weaponIndex;

            ObserversShootFx(weaponIndex);
        }
    }
}
