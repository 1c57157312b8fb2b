/*
 * Keeps the player's weapons in nine fixed slots and runs the per-frame loop that equips, fires
 * and switches them. Update spawns the inventory on first use and equips a locked or first
 * occupied slot when nothing is active. It then feeds fire input to the active weapon, turns shots
 * into recoil and network notices, and handles number-key or step switching. LateUpdate turns
 * movement speed and accumulated recoil into a socket offset for the local first-person view only.
 * Layer and presentation helpers move weapons between first-person and world rendering, and a
 * static skin event re-tints the weapons of the matching player.
 */
using System;
using System.Collections.Generic;
using Unity.FPS.Game;
using UnityEngine;

namespace Unity.FPS.Gameplay
{
    /// <summary>
    /// The player's weapon inventory: spawns StartingWeapons into slots (slot i holds
    /// StartingWeapons[i]), switches between them, fires the active one from the input handler
    /// and reports shots and switches to the NetworkPlayer. Also bobs and kicks the first-person
    /// weapon socket and keeps the weapons on the first-person or world layers.
    /// </summary>
    [RequireComponent(typeof(PlayerInputHandler))]
    public class PlayerWeaponsManager : MonoBehaviour
    {
        [Tooltip("Weapons the player starts with; their order gives the slot numbers")]
        public List<WeaponController> StartingWeapons = new List<WeaponController>();

        [Header("References")]
        [Tooltip("Parent of the first-person weapons")]
        public Transform WeaponParentSocket;
        [Tooltip("Camera drawing the first-person weapon over the view")]
        public Camera WeaponCamera;
        [Tooltip("Layer of the first-person weapons (one layer)")]
        public LayerMask FpsWeaponLayer;

        [Header("Weapon bob")]
        public float BobFrequency = 10f;
        public float BobSharpness = 10f;
        public float DefaultBobAmount = 0.05f;
        public float AimingBobAmount = 0.02f;

        [Header("Weapon recoil")]
        public float RecoilKick = 0.06f;
        public float RecoilSharpness = 50f;
        public float MaxRecoilDistance = 0.5f;
        public float RecoilRestitutionSharpness = 10f;

        [Header("Missiles (legacy level)")]
        public float currentMissiles;
        public float maxMissiles = 10f;

        /// <summary>
        /// Slot index is the number key minus one; a null entry is an empty slot, and every slot
        /// lookup goes through GetWeaponAtSlotIndex so out-of-range indices read as empty.
        /// </summary>
        public WeaponController[] m_WeaponSlots = new WeaponController[9];

        /// <summary>
        /// -1 means nothing is equipped; the next Update then equips the locked slot or the lowest
        /// occupied one.
        /// </summary>
        public int ActiveWeaponIndex { get; private set; } = -1;
        public bool IsAiming { get; private set; }
        /// <summary>Bob currently applied to the weapon socket (local space).</summary>
        public Vector3 WeaponBobOffset { get; private set; }
        /// <summary>Recoil currently applied to the weapon socket (local space).</summary>
        public Vector3 WeaponRecoilOffset { get; private set; }

        public event Action<WeaponController> OnSwitchedToWeapon;

        PlayerInputHandler m_Input;
        PlayerCharacterController m_Character;
        NetworkPlayer m_NetworkPlayer;
        bool m_InventorySpawned;
        /// <summary>
        /// -1 means unlocked; any other value blocks all input switching and wins over the first
        /// occupied slot when re-equipping.
        /// </summary>
        int m_LockedSlot = -1;
        /// <summary>
        /// Per slot, the layer each weapon had when it was instantiated, sized in
        /// EnsureInventorySpawned so ApplyWorldWeaponLayers can undo the first-person layer.
        /// </summary>
        int[] m_WorldLayers = new int[0];
        /// <summary>
        /// Rest position of the socket captured in Awake; bob and recoil are always added onto
        /// this, never onto the current position, so they cannot drift.
        /// </summary>
        Vector3 m_SocketLocalPosition;
        /// <summary>
        /// Target recoil offset that the socket chases, pushed back along -z by each shot.
        /// </summary>
        Vector3 m_AccumulatedRecoil;
        /// <summary>
        /// Smoothed 0..1 ratio of ground speed to top sprint speed, scaling the bob amplitude.
        /// </summary>
        float m_BobFactor;
        /// <summary>
        /// Charging state of the previous frame, so the charge notice is sent on the rising edge
        /// only.
        /// </summary>
        bool m_WasCharging;

        /// <summary>The weapons of the local human player; null while there is none.</summary>
        public static PlayerWeaponsManager FindLocalManager()
        {
            NetworkPlayer local = NetworkPlayer.FindLocalHumanPlayer();
            return local != null ? local.GetComponent<PlayerWeaponsManager>() : null;
        }

        void Awake()
        {
            m_Input = GetComponent<PlayerInputHandler>();
            m_Character = GetComponent<PlayerCharacterController>();
            m_NetworkPlayer = GetComponent<NetworkPlayer>();
            m_SocketLocalPosition = WeaponParentSocket.localPosition;
            // Subscribed while the object lives: a remote player's manager is disabled, yet its weapons are seen.
            NetworkPlayer.OnWeaponSkinsChanged += OnWeaponSkinsChanged;
        }

        void Update()
        {
            EnsureInventorySpawned();
            if (ActiveWeaponIndex < 0 || GetActiveWeapon() == null)
            {
                int first = m_LockedSlot >= 0 ? m_LockedSlot : FirstSpawnedIndex();
                if (first >= 0)
                    SwitchTo(first);
            }

            WeaponController weapon = GetActiveWeapon();
            IsAiming = weapon != null && m_Input.GetAimInputHeld();
            if (weapon != null)
            {
                bool fired = weapon.HandleShootInputs(m_Input.GetFireInputDown(), m_Input.GetFireInputHeld(), m_Input.GetFireInputReleased());
                // Only the false-to-true change notifies, so a held charge sends one
                // NotifyChargeStarted rather than one per frame.
                if (weapon.IsCharging && !m_WasCharging && m_NetworkPlayer != null)
                    m_NetworkPlayer.NotifyChargeStarted();
                m_WasCharging = weapon.IsCharging;
                if (fired)
                {
                    // With RecoilKick 0.06 and MaxRecoilDistance 0.5, nine quick shots would reach
                    // 0.54 back, which the clamp holds at 0.5.
                    m_AccumulatedRecoil = Vector3.ClampMagnitude(m_AccumulatedRecoil + Vector3.back * RecoilKick, MaxRecoilDistance);
                    if (m_NetworkPlayer != null)
                        m_NetworkPlayer.NotifyShot();
                }
            }

            // A bot locked to one slot never switches; a charging weapon is not put away.
            if (m_LockedSlot >= 0 || (weapon != null && weapon.IsCharging))
                return;
            // The select input is 1-based with 0 meaning none, so a value of 3 picks slot 2, and
            // an empty slot is ignored.
            int select = m_Input.GetSelectWeaponInput();
            if (select > 0 && GetWeaponAtSlotIndex(select - 1) != null)
            {
                SwitchTo(select - 1);
                return;
            }
            int step = m_Input.GetSwitchWeaponInput();
            if (step != 0)
            {
                // Probes up to eight other slots in the step direction, wrapping and skipping
                // empties. The double modulo handles C#'s negative remainder: from slot 0 with
                // step -1, ((0 - 1) % 9 + 9) % 9 gives 8.
                for (int i = 1; i < m_WeaponSlots.Length; i++)
                {
                    int index = ((ActiveWeaponIndex + step * i) % m_WeaponSlots.Length + m_WeaponSlots.Length) % m_WeaponSlots.Length;
                    if (m_WeaponSlots[index] != null)
                    {
                        SwitchTo(index);
                        break;
                    }
                }
            }
        }

        void LateUpdate()
        {
            // Bob and recoil move the socket of the local first-person view only; a bot's or a
            // remote player's socket sits on the body.
            if (m_NetworkPlayer != null && m_NetworkPlayer.IsSpawned && (!m_NetworkPlayer.IsOwner || m_NetworkPlayer.IsBot))
                return;

            float dt = Time.deltaTime;
            float speedFactor = 0f;
            if (m_Character != null && m_Character.IsGrounded)
            {
                // The floor of 0.01 keeps the division finite. With MaxSpeedOnGround 10 and
                // SprintSpeedModifier 2, top speed is 20, so walking at 10 gives a factor of 0.5.
                float topSpeed = Mathf.Max(0.01f, m_Character.MaxSpeedOnGround * m_Character.SprintSpeedModifier);
                speedFactor = Mathf.Clamp01(Vector3.ProjectOnPlane(m_Character.CharacterVelocity, Vector3.up).magnitude / topSpeed);
            }
            // Mathf.Lerp clamps its fraction to 1; at BobSharpness 10 and a 0.016 s frame the
            // factor moves 16% of the way each frame.
            m_BobFactor = Mathf.Lerp(m_BobFactor, speedFactor, BobSharpness * dt);
            float amount = (IsAiming ? AimingBobAmount : DefaultBobAmount) * m_BobFactor;
            float horizontal = Mathf.Sin(Time.time * BobFrequency) * amount;
            // Twice the horizontal frequency, remapped from -1..1 to 0..1, so the vertical bob
            // stays between 0 and amount.
            float vertical = (Mathf.Sin(Time.time * BobFrequency * 2f) * 0.5f + 0.5f) * amount;
            WeaponBobOffset = new Vector3(horizontal, Mathf.Abs(vertical), 0f);

            // The kick is reached quickly, then springs back once the weapon got there.
            if (WeaponRecoilOffset.z >= m_AccumulatedRecoil.z * 0.99f)
            {
                WeaponRecoilOffset = Vector3.Lerp(WeaponRecoilOffset, m_AccumulatedRecoil, RecoilSharpness * dt);
            }
            else
            {
                WeaponRecoilOffset = Vector3.Lerp(WeaponRecoilOffset, Vector3.zero, RecoilRestitutionSharpness * dt);
                // Setting the target to the current offset keeps the test above false, so the
                // spring-back continues on later frames until another shot comes.
                m_AccumulatedRecoil = WeaponRecoilOffset;
            }

            WeaponParentSocket.localPosition = m_SocketLocalPosition + WeaponBobOffset + WeaponRecoilOffset;
        }

        /// <summary>Instantiates StartingWeapons under the socket, once; hidden until equipped.</summary>
        public void EnsureInventorySpawned()
        {
            if (m_InventorySpawned)
                return;
            m_InventorySpawned = true;

            // Weapons listed beyond the ninth are never spawned, and a null entry leaves its slot
            // empty, so slot numbers still match list positions.
            int count = Mathf.Min(StartingWeapons.Count, m_WeaponSlots.Length);
            m_WorldLayers = new int[m_WeaponSlots.Length];
            for (int i = 0; i < count; i++)
            {
                if (StartingWeapons[i] != null)
                    SpawnWeapon(StartingWeapons[i], i);
            }
        }

        /// <summary>Spawns the weapon into the first empty slot, as the starting weapons are.</summary>
        public void AddWeapon(WeaponController prefab)
        {
            EnsureInventorySpawned();
            SpawnWeapon(prefab, Array.IndexOf(m_WeaponSlots, null));
        }

        void SpawnWeapon(WeaponController prefab, int slot)
        {
            WeaponController weapon = Instantiate(prefab, WeaponParentSocket);
            weapon.transform.localPosition = Vector3.zero;
            weapon.transform.localRotation = Quaternion.identity;
            weapon.Owner = gameObject;
            // Recorded before any first-person layer is applied, since this is the value the world
            // presentation restores.
            m_WorldLayers[slot] = weapon.gameObject.layer;
            weapon.ShowWeapon(false);
            m_WeaponSlots[slot] = weapon;
        }

        public WeaponController GetWeaponAtSlotIndex(int index)
        {
            return index >= 0 && index < m_WeaponSlots.Length ? m_WeaponSlots[index] : null;
        }

        public WeaponController GetActiveWeapon()
        {
            return GetWeaponAtSlotIndex(ActiveWeaponIndex);
        }

        public WeaponController GetFirstSpawnedWeapon()
        {
            return GetWeaponAtSlotIndex(FirstSpawnedIndex());
        }

        /// <summary>Shows the weapon of the slot and hides the others, without telling the network.</summary>
        public void EquipSlotImmediate(int index)
        {
            EnsureInventorySpawned();
            WeaponController weapon = GetWeaponAtSlotIndex(index);
            if (weapon == null)
                return;

            WeaponController previous = GetActiveWeapon();
            ActiveWeaponIndex = index;
            // Cleared so that a charge begun on the newly equipped weapon is reported as a fresh
            // start.
            m_WasCharging = false;
            HideInactiveWeapons(weapon);
            weapon.ShowWeapon(true);
            // Re-equipping the slot already active re-shows it but raises no switch event.
            if (previous != weapon)
                OnSwitchedToWeapon?.Invoke(weapon);
        }

        /// <summary>Equips the slot and keeps it: the player (a bot) can no longer switch.</summary>
        public void LockWeaponSlot(int index)
        {
            EnsureInventorySpawned();
            if (GetWeaponAtSlotIndex(index) == null)
                return;
            m_LockedSlot = index;
            SwitchTo(index);
        }

        public void HideAllWeaponMeshes()
        {
            HideInactiveWeapons(null);
        }

        public void HideInactiveWeapons(WeaponController keep)
        {
            for (int i = 0; i < m_WeaponSlots.Length; i++)
            {
                if (m_WeaponSlots[i] != null && m_WeaponSlots[i] != keep)
                    m_WeaponSlots[i].ShowWeapon(false);
            }
        }

        public void ApplyFpsWeaponLayers(WeaponController weapon)
        {
            int mask = FpsWeaponLayer.value;
            if (weapon == null || mask == 0)
                return;
            int layer = 0;
            // Takes the lowest set bit as the layer number: a mask of 1024 (bit 10) gives layer
            // 10. Bits above the lowest are ignored.
            while ((mask & 1) == 0 && layer < 31)
            {
                mask >>= 1;
                layer++;
            }
            SetLayerRecursively(weapon.transform, layer);
        }

        /// <summary>Puts the weapon back on the layer it was spawned with.</summary>
        public void ApplyWorldWeaponLayers(WeaponController weapon)
        {
            if (weapon == null)
                return;
            int slot = Array.IndexOf(m_WeaponSlots, weapon);
            // A weapon that is not in any slot falls back to this object's own layer.
            SetLayerRecursively(weapon.transform, slot >= 0 && slot < m_WorldLayers.Length ? m_WorldLayers[slot] : gameObject.layer);
        }

        public void SetWeaponCameraOverlayEnabled(bool enabled)
        {
            WeaponCamera.enabled = enabled;
        }

        /// <summary>Back to the owner's first-person weapon after a replay or respawn.</summary>
        public void RestoreFpsPresentation()
        {
            EnsureInventorySpawned();
            if (GetActiveWeapon() == null)
            {
                int first = m_LockedSlot >= 0 ? m_LockedSlot : FirstSpawnedIndex();
                if (first < 0)
                    return;
                EquipSlotImmediate(first);
            }

            WeaponController weapon = GetActiveWeapon();
            WeaponParentSocket.localPosition = m_SocketLocalPosition;
            // worldPositionStays false keeps the weapon's local pose, so it sits at the socket's
            // origin again.
            if (weapon.transform.parent != WeaponParentSocket)
                weapon.transform.SetParent(WeaponParentSocket, false);
            HideInactiveWeapons(weapon);
            ApplyFpsWeaponLayers(weapon);
            weapon.ShowWeapon(true);
            weapon.SetWeaponRenderersEnabled(true);
            SetWeaponCameraOverlayEnabled(true);
            PlayerHandWeaponAttach attach = GetComponent<PlayerHandWeaponAttach>();
            if (attach != null)
                attach.QueueRefresh();
        }

        void SwitchTo(int index)
        {
            EquipSlotImmediate(index);
            // EquipSlotImmediate returns early for an empty slot, so the network is told only when
            // the index really changed to this slot.
            if (m_NetworkPlayer != null && ActiveWeaponIndex == index)
                m_NetworkPlayer.NotifyWeaponIndex(index);
        }

        void OnDestroy()
        {
            // The static event would otherwise keep calling this component after it is destroyed.
            NetworkPlayer.OnWeaponSkinsChanged -= OnWeaponSkinsChanged;
        }

        /// <summary>Re-tints this player's weapons: each takes the catalog material of its id's loadout slot.</summary>
        void OnWeaponSkinsChanged(NetworkPlayer player)
        {
            if (player != m_NetworkPlayer)
                return;
            EnsureInventorySpawned();
            // The loadout holds one '|'-separated skin id per catalog weapon, and each weapon's id
            // selects its entry through WeaponSkinCatalog.WeaponIndex.
            string[] skins = player.WeaponSkinLoadout.Split('|');
            foreach (WeaponController weapon in m_WeaponSlots)
            {
                WeaponSkinTarget target = weapon != null ? weapon.GetComponent<WeaponSkinTarget>() : null;
                // Weapons without a WeaponSkinTarget, or whose id the catalog does not index, get
                // -1 and keep their current material.
                int slot = target != null ? WeaponSkinCatalog.WeaponIndex(target.WeaponId) : -1;
                if (slot >= 0)
                    target.Apply(WeaponSkinCatalog.Instance.Find(skins[slot]).Material);
            }
        }

        /// <summary>
        /// Lowest occupied slot, or -1 when every slot is empty; callers treat -1 as nothing to
        /// equip.
        /// </summary>
        int FirstSpawnedIndex()
        {
            for (int i = 0; i < m_WeaponSlots.Length; i++)
            {
                if (m_WeaponSlots[i] != null)
                    return i;
            }
            return -1;
        }

        static void SetLayerRecursively(Transform root, int layer)
        {
            root.gameObject.layer = layer;
            for (int i = 0; i < root.childCount; i++)
                SetLayerRecursively(root.GetChild(i), layer);
        }
    }
}
