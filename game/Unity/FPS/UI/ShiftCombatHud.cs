/*
 * Fills the local player's combat HUD each frame: a health bar and percentage, a jetpack row shown
 * only when unlocked, the weapon slot rack, and the active weapon's name, icon and ammo. Update
 * finds the local human player and the local weapons manager. It turns VisualCanvas off when there
 * is no local player or when MatchUiState reports the HUD hidden, results open or pause open. It
 * then hands off to UpdateHealth, UpdateJetpack and UpdateWeapons. Labels are written through
 * SetText, which skips unchanged values, and most references may be left null.
 */
using System;
using FishNet.Object;
using Unity.FPS.Gameplay;
using Unity.FPS.Game;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Unity.FPS.UI
{
    /// <summary>
    /// A clean Shift-style combat readout: a health bar, an optional jetpack bar,
    /// and the three weapon slots with the active one lit. Edit the look in the inspector.
    /// </summary>
    public class ShiftCombatHud : MonoBehaviour
    {
        /// <summary>
        /// Entry i in Slots mirrors the manager's weapon at slot index i.
        /// </summary>
        [Serializable]
        public class WeaponSlot
        {
            public GameObject Root;
            public Image Frame;
            public Image Background;
            public Image Icon;
            public TMP_Text Key;
        }

        [Header("Vitals")]
        public Slider HealthSlider;
        public TMP_Text HealthText;
        public Image HealthFrame;
        public GameObject JetpackRow;
        public Slider JetpackSlider;
        public TMP_Text JetpackText;

        [Header("Weapons")]
        public TMP_Text WeaponName;
        public TMP_Text AmmoValue;
        public TMP_Text AmmoCapacity;
        [Tooltip("Tinted by the ammo level (low ammo colour). A Filled image also shows the ratio.")]
        public Image AmmoFill;
        [Tooltip("Optional Shift-style bar; when set it shows the ammo ratio.")]
        public Slider AmmoSlider;
        [Tooltip("Optional: shows the active weapon's icon.")]
        public Image ActiveWeaponIcon;
        public WeaponSlot[] Slots;

        [Header("Look")]
        public Color SlotActive = new Color(0.39f, 0.78f, 1f, 1f);
        public Color SlotInactive = new Color(0.39f, 0.78f, 1f, 0.28f);
        public Color LowHealth = new Color(1f, 0.25f, 0.2f, 1f);
        [Range(0f, 1f)]
        public float LowHealthThreshold = 0.3f;
        public Color AmmoNormal = new Color(0.39f, 0.78f, 1f, 1f);
        public Color AmmoLow = new Color(1f, 0.75f, 0.2f, 1f);
        public Canvas VisualCanvas;

        /// <summary>
        /// Frame colour from the inspector, captured in Awake so the low-health pulse can blend
        /// away from it and back.
        /// </summary>
        private Color m_HealthFrameColor;
        private bool m_HasFrameColor;

        private void Awake()
        {
            if (HealthFrame != null)
            {
                m_HealthFrameColor = HealthFrame.color;
                m_HasFrameColor = true;
            }
        }

        private void Update()
        {
            NetworkPlayer local = NetworkPlayer.FindLocalHumanPlayer();
            PlayerWeaponsManager manager = PlayerWeaponsManager.FindLocalManager();

            if (VisualCanvas != null)
            {
                VisualCanvas.enabled = local != null && !MatchUiState.PlayerHudHidden && !MatchUiState.ResultsOpen && !MatchUiState.PauseMenuOpen;
            }

            // The canvas state is updated before this early return, so the HUD disappears when the
            // local player is gone while the readouts keep their last values.
            if (local == null)
            {
                return;
            }

            UpdateHealth(local);
            UpdateJetpack(local);
            UpdateWeapons(manager);
        }

        private void UpdateHealth(NetworkPlayer local)
        {
            Health health = local.GetComponent<Health>();
            // max is 0 when there is no Health component or its MaxHealth is not positive; the
            // whole health readout is then left as it was.
            float max = health != null && health.MaxHealth > 0f ? health.MaxHealth : 0f;
            if (max <= 0f)
            {
                return;
            }

            float current = local.SyncedHealth;
            // A synced value of 0 while neither the player nor Health reports death is shown as
            // full health instead of an empty bar.
            if (current <= 0f && !local.IsDead && !health.IsDead)
            {
                current = health.MaxHealth;
            }

            // With 45 of 150 health the ratio is 0.3 and the text reads "30%". At the default
            // threshold of 0.3, the frame also starts pulsing.
            float ratio = Mathf.Clamp01(current / max);
            if (HealthSlider != null)
            {
                HealthSlider.normalizedValue = ratio;
            }

            SetText(HealthText, Mathf.CeilToInt(ratio * 100f) + "%");

            if (HealthFrame != null && m_HasFrameColor)
            {
                // At or below the threshold, pulse swings between 0 and 1 about 1.27 times a
                // second (8 radians per second). Above it, the frame keeps its original colour.
                float pulse = ratio <= LowHealthThreshold ? 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 8f) : 0f;
                HealthFrame.color = Color.Lerp(m_HealthFrameColor, LowHealth, pulse);
            }
        }

        private void UpdateJetpack(NetworkPlayer local)
        {
            Jetpack jetpack = local.GetComponent<Jetpack>();
            // The row's active state follows unlocked, and hidden rows skip the fill update.
            bool unlocked = jetpack != null && jetpack.isActiveAndEnabled && jetpack.IsJetpackUnlocked;
            if (JetpackRow != null && JetpackRow.activeSelf != unlocked)
            {
                JetpackRow.SetActive(unlocked);
            }

            if (!unlocked)
            {
                return;
            }

            if (JetpackSlider != null)
            {
                JetpackSlider.normalizedValue = jetpack.CurrentFillRatio;
            }

            // Unlimited fuel always reads 100% even if the fill ratio is lower.
            SetText(JetpackText, (jetpack.UnlimitedFuel ? 100 : Mathf.CeilToInt(jetpack.CurrentFillRatio * 100f)) + "%");
        }

        private void UpdateWeapons(PlayerWeaponsManager manager)
        {
            // A null or disabled manager gives no active weapon, but the slot loop still runs.
            WeaponController active = manager != null && manager.isActiveAndEnabled ? manager.GetActiveWeapon() : null;

            // Slots light up regardless of whether the active weapon resolved,
            // so a brief null never leaves the rack dark.
            if (Slots != null)
            {
                for (int i = 0; i < Slots.Length; i++)
                {
                    WeaponSlot slot = Slots[i];
                    if (slot == null || slot.Root == null)
                    {
                        continue;
                    }

                    // A slot whose index holds no weapon is hidden.
                    WeaponController weapon = manager != null ? manager.GetWeaponAtSlotIndex(i) : null;
                    if (slot.Root.activeSelf != (weapon != null))
                    {
                        slot.Root.SetActive(weapon != null);
                    }

                    if (weapon == null)
                    {
                        continue;
                    }

                    // Reference comparison: the slot is lit only when it holds the very weapon the
                    // manager reports as active.
                    bool isActive = (weapon == active);

                    if (slot.Icon != null)
                    {
                        slot.Icon.sprite = weapon.WeaponIcon;
                        slot.Icon.color = new Color(1f, 1f, 1f, isActive ? 1f : 0.45f);
                    }

                    if (slot.Frame != null)
                    {
                        slot.Frame.color = isActive ? SlotActive : SlotInactive;
                    }

                    if (slot.Key != null)
                    {
                        slot.Key.color = isActive ? Color.white : new Color(1f, 1f, 1f, 0.5f);
                    }
                }
            }

            if (active == null)
            {
                return;
            }

            SetText(WeaponName, string.IsNullOrEmpty(active.WeaponName) ? string.Empty : active.WeaponName.ToUpperInvariant());

            // Max ammo is floored at 1 to avoid dividing by zero. For example, 6 of 24 rounds
            // gives 0.25, which already counts as low and uses AmmoLow.
            float ammoRatio = active.UnlimitedAmmo ? 1f : Mathf.Clamp01(active.GetCurrentAmmo() / (float)Mathf.Max(1, active.MaxAmmo));
            if (AmmoFill != null)
            {
                AmmoFill.fillAmount = ammoRatio;
                AmmoFill.color = ammoRatio <= 0.25f ? AmmoLow : AmmoNormal;
            }

            if (AmmoSlider != null)
            {
                AmmoSlider.normalizedValue = ammoRatio;
            }

            if (ActiveWeaponIcon != null && ActiveWeaponIcon.sprite != active.WeaponIcon)
            {
                ActiveWeaponIcon.sprite = active.WeaponIcon;
            }

            // Unlimited ammo shows MAX with an empty capacity label.
            SetText(AmmoValue, active.UnlimitedAmmo ? "MAX" : active.GetCurrentAmmo().ToString());
            SetText(AmmoCapacity, active.UnlimitedAmmo ? string.Empty : "/ " + active.MaxAmmo);
        }

        /// <summary>
        /// Assigning only when the string differs avoids rebuilding the text every frame.
        /// </summary>
        private static void SetText(TMP_Text label, string value)
        {
            if (label != null && label.text != value)
            {
                label.text = value;
            }
        }
    }
}
