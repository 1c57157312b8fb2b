/*
 * Runs the in-game shop, a toggled menu where money held by MoneyAndScoreManager buys lasting
 * upgrades and refills of health and missiles. The upgrades are max health, missile capacity and
 * damage multipliers for each beam weapon. Start finds the player's input handler, health, weapons
 * manager and money manager, which every purchase handler later reads and changes. Update opens or
 * closes the menu from input and rewrites every level and price label each frame, so handlers only
 * change fields and the text follows on the next frame. Each upgrade keeps a level counter and a
 * next price that its handler raises after a purchase; at the last level the price becomes 0 and
 * its button is disabled.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Unity.FPS.Gameplay;
using Unity.FPS.Game;
using TMPro;

namespace Unity.FPS.UI
{
    public class ShopMenuManager : MonoBehaviour
    {
        public GameObject rootMenu;
        public GameObject pauseMenu;
        public GameObject player;

        /// <summary>
        /// Price of the next max-health upgrade: 150, then 250, then 400, and 0 once level 3 is
        /// reached.
        /// </summary>
        public int healthCost = 150;

        /// <summary>
        /// Health upgrades bought so far, from 0 to 3.
        /// </summary>
        public int healthLevel;
        public TextMeshProUGUI healthLevelDisplay;
        public TextMeshProUGUI healthCostDisplay;
        public Button healthUpgradeButton;

        /// <summary>
        /// Price of the next missile capacity upgrade: 100, 200, 300, 400, 500, and 0 at level 5.
        /// </summary>
        public int missilesCost = 100;

        public int missilesLevel;
        public TextMeshProUGUI missilesLevelDisplay;
        public TextMeshProUGUI missilesCostDisplay;
        public Button missilesUpgradeButton;

        /// <summary>
        /// Starting prices for each beam's next level; the handlers raise them to 300 (the wave
        /// beam's last step costs 500) and finally set them to 0.
        /// </summary>
        public int beamCost = 150;
        public int iceBeamCost = 150;
        public int fireBeamCost = 150;
        public int shockBeamCost = 150;
        public int waveBeamCost = 250;

        /// <summary>
        /// Beam levels run from 0 to 2 (wave beam 0 to 3), and each paid level sets the weapon's
        /// damage multiplier.
        /// </summary>
        public int beamCannonLevel;
        public TextMeshProUGUI beamCannonLevelDisplay;
        public TextMeshProUGUI beamCannonCostDisplay;
        public Button beamUpgradeButton;
        public int iceBeamLevel;
        public TextMeshProUGUI iceBeamCannonLevelDisplay;
        public TextMeshProUGUI iceBeamCannonCostDisplay;
        public Button iceBeamUpgradeButton;

        public int fireBeamLevel;
        public TextMeshProUGUI fireBeamCannonLevelDisplay;
        public TextMeshProUGUI fireBeamCannonCostDisplay;
        public Button fireBeamUpgradeButton;

        public int shockBeamLevel;
        public TextMeshProUGUI shockBeamCannonLevelDisplay;
        public TextMeshProUGUI shockBeamCannonCostDisplay;
        public Button shockBeamUpgradeButton;

        public int waveBeamLevel;
        public TextMeshProUGUI waveBeamCannonLevelDisplay;
        public TextMeshProUGUI waveBeamCannonCostDisplay;
        public Button waveBeamUpgradeButton;
        /// <summary>
        /// Prefab instantiated as a child of the player on the first wave beam click.
        /// </summary>
        public Pickup waveBeamPickup;

        public TextMeshProUGUI restoreHealthDisplay;
        public TextMeshProUGUI restoreHealthCostDisplay;
        public Button restoreHealthButton;
        /// <summary>
        /// Refill prices are flat: unlike the upgrade prices they are never changed, and refills
        /// can be bought again and again.
        /// </summary>
        public int restoreHealthCost = 25;
        public int healthRestoreAmount = 100;

        public TextMeshProUGUI restoreMissilesDisplay;
        public TextMeshProUGUI restoreMissilesCostDisplay;
        public Button restoreMissilesButton;
        public int restoreMissilesCost = 25;
        public int missilesRestoreAmount = 10;

        /// <summary>
        /// Applied as master volume while the shop is open; closing sets the volume back to 1.
        /// </summary>
        [Tooltip("Master volume when menu is open")]
        [Range(0.001f, 1f)]
        public float VolumeWhenMenuOpen = 0.5f;

        PlayerInputHandler m_PlayerInputsHandler;
        Health m_PlayerHealth;

        PlayerWeaponsManager m_PlayerWeaponsManager;
        /// <summary>
        /// Beam references are set by the slot searches in the handlers, which only overwrite them
        /// on a match, so a weapon found once stays cached.
        /// </summary>
        WeaponController basicBeam;
        WeaponController iceBeam;
        WeaponController fireBeam;
        WeaponController shockBeam;
        WeaponController waveBeam;

        MoneyAndScoreManager MoneyManager;
        // Start is called before the first frame update
        void Start()
        {
            m_PlayerInputsHandler = FindObjectOfType<PlayerInputHandler>();
            DebugUtility.HandleErrorIfNullFindObject<PlayerInputHandler, ShopMenuManager>(m_PlayerInputsHandler, this);

            // Health is read from the object that carries the PlayerInputHandler, so the purchase
            // handlers depend on both lookups having succeeded.
            m_PlayerHealth = m_PlayerInputsHandler.GetComponent<Health>();
            DebugUtility.HandleErrorIfNullGetComponent<Health, ShopMenuManager>(m_PlayerHealth, this, this.gameObject);

            m_PlayerWeaponsManager = FindObjectOfType<PlayerWeaponsManager>();
            DebugUtility.HandleErrorIfNullFindObject<PlayerWeaponsManager, ShopMenuManager>(m_PlayerWeaponsManager, this);

            MoneyManager = FindObjectOfType<MoneyAndScoreManager>();
            DebugUtility.HandleErrorIfNullFindObject<MoneyAndScoreManager, ShopMenuManager>(MoneyManager, this);

            // The shop starts hidden, and only the toggle in Update can open it.
            rootMenu.SetActive(false);
        }

        // Update is called once per frame
        void Update()
        {
            // Escape frees and shows the cursor whether or not the shop is open.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }



            // && binds tighter than ||, so Shop Menu toggles the menu in either state, while
            // Cancel only acts when the menu is already open and so only closes it.
            if (Input.GetButtonDown("Shop Menu") ||
                rootMenu.activeSelf && Input.GetButtonDown("Cancel"))
            {
                SetShopMenuActivation(!rootMenu.activeSelf);
            }

            // Labels are rebuilt every frame from the fields, so a purchase shows up on the next
            // frame without extra UI calls.
            healthLevelDisplay.text = "Health: " + healthLevel.ToString() + "/3";
            healthCostDisplay.text = "$" + healthCost.ToString();

            missilesLevelDisplay.text = "Missiles: " + missilesLevel.ToString() + "/5";
            missilesCostDisplay.text = "$" + missilesCost.ToString();

            beamCannonLevelDisplay.text = "Basic Beam: " + beamCannonLevel.ToString() + "/2";
            beamCannonCostDisplay.text = "$" + beamCost.ToString();

            iceBeamCannonLevelDisplay.text = "Ice Beam: " + iceBeamLevel.ToString() + "/2";
            iceBeamCannonCostDisplay.text = "$" + iceBeamCost.ToString();

            fireBeamCannonLevelDisplay.text = "Fire Beam: " + fireBeamLevel.ToString() + "/2";
            fireBeamCannonCostDisplay.text = "$" + fireBeamCost.ToString();

            shockBeamCannonLevelDisplay.text = "Shock Beam: " + shockBeamLevel.ToString() + "/2";
            shockBeamCannonCostDisplay.text = "$" + shockBeamCost.ToString();

            waveBeamCannonLevelDisplay.text = "Homing Beam: " + waveBeamLevel.ToString() + "/3";
            waveBeamCannonCostDisplay.text = "$" + waveBeamCost.ToString();

            restoreHealthDisplay.text = "Restore " + healthRestoreAmount.ToString() + " Health";
            restoreHealthCostDisplay.text = "$" + restoreHealthCost.ToString();
            // The refill button is clickable only below max health; for example, 100 of 150
            // enables it and 150 of 150 disables it.
            if (m_PlayerHealth.CurrentHealth < m_PlayerHealth.MaxHealth)
            {
                restoreHealthButton.interactable = true;
            }
            else
            {
                restoreHealthButton.interactable = false;
            }

            restoreMissilesDisplay.text = "Restore " + missilesRestoreAmount.ToString() + " Missiles";
            restoreMissilesCostDisplay.text = "$" + restoreMissilesCost.ToString();
            // Same rule for missiles: the refill is offered only while currentMissiles is under
            // maxMissiles.
            if (m_PlayerWeaponsManager.currentMissiles < m_PlayerWeaponsManager.maxMissiles)
            {
                restoreMissilesButton.interactable = true;
            }
            else
            {
                restoreMissilesButton.interactable = false;
            }
        }

        void SetShopMenuActivation(bool active)
        {
            // While the pause menu is active the call changes nothing, so the shop can neither
            // open nor close over it.
            if(!pauseMenu.activeSelf) {
            rootMenu.SetActive(active);

            // Reads activeSelf after SetActive, so the branch follows the state that was actually
            // applied.
            if (rootMenu.activeSelf)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
                AudioUtility.SetMasterVolume(VolumeWhenMenuOpen);
                // Clearing the selection means no shop button starts out selected when the menu
                // opens.
                EventSystem.current.SetSelectedGameObject(null);
            }
            else
            {
                // Closing returns the cursor to locked and hidden and restores full volume.
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
                AudioUtility.SetMasterVolume(1);
            }
            }
        }
        /// <summary>
        /// Closes through the same path as the toggle, so it is also ignored while the pause menu
        /// is active.
        /// </summary>
        public void CloseShopMenu()
        {
            SetShopMenuActivation(false);
        }

        public void OnHealthUpgradeClicked()
        {
            // A purchase needs enough money and a level below 3, and each one adds 50 to
            // MaxHealth. The new price depends on the level before the increment: at level 0, 150
            // becomes 250; at level 1, 250 becomes 400; at level 2 no branch matches, so 400 stays
            // until the check below sets it to 0.
            if (MoneyManager.money >= healthCost && healthLevel < 3)
            {
                m_PlayerHealth.MaxHealth += 50;
                MoneyManager.money -= healthCost;
                if (healthLevel == 0)
                {
                    healthCost = 250;
                }
                else if (healthLevel == 1)
                {
                    healthCost = 400;
                }

                healthLevel += 1;
            }
            // This runs even when nothing was bought, so clicks at level 3 keep the price at 0 and
            // the button disabled.
            if (healthLevel == 3)
            {
                healthCost = 0;
                healthUpgradeButton.interactable = false;
            }
        }
        public void OnMissilesUpgradeClicked()
        {
            // Same pattern over five levels, each adding 5 to maxMissiles but not to
            // currentMissiles. Prices go 100, 200, 300, 400, 500; level 4 keeps 500 until the
            // check below sets it to 0.
            if (MoneyManager.money >= missilesCost && missilesLevel < 5)
            {
                m_PlayerWeaponsManager.maxMissiles += 5;
                MoneyManager.money -= missilesCost;
                if (missilesLevel == 0)
                {
                    missilesCost = 200;
                }
                else if (missilesLevel == 1)
                {
                    missilesCost = 300;
                }
                else if (missilesLevel == 2)
                {
                    missilesCost = 400;
                }
                else if (missilesLevel == 3)
                {
                    missilesCost = 500;
                }

                missilesLevel += 1;
            }
            if (missilesLevel == 5)
            {
                missilesCost = 0;
                missilesUpgradeButton.interactable = false;
            }
        }
        public void OnBasicBeamUpgradeClicked()
        {
            //search for specific weapon
            for (int i = 0; i < m_PlayerWeaponsManager.m_WeaponSlots.Length; i++)
            {
                WeaponController weapon = m_PlayerWeaponsManager.m_WeaponSlots[i];
                // Empty slots are skipped.
                if (weapon != null && weapon.name == "Arm cannon(Clone)")
                {
                    // The names compared include the (Clone) suffix Unity adds to instantiated
                    // objects; the first slot with a matching name wins.
                    basicBeam = weapon;
                    break;
                }
            }
            // Without the weapon nothing is bought and no money is spent.
            if (basicBeam != null && MoneyManager.money >= beamCost && beamCannonLevel < 2)
            {
                MoneyManager.money -= beamCost;
                // Level 0 to 1 sets damageMulti to 1.2 and the next price to 300. Level 1 to 2
                // sets 1.5, sets the price to 0 and disables the button. The multiplier is
                // assigned, not multiplied, so the values don't stack.
                if (beamCannonLevel == 0)
                {
                    basicBeam.damageMulti = 1.2f;
                    beamCost = 300;
                }
                else if (beamCannonLevel == 1)
                {
                    basicBeam.damageMulti = 1.5f;
                    beamCost = 0;
                    beamUpgradeButton.interactable = false;
                }

                beamCannonLevel += 1;
            }
        }
        public void OnIceBeamUpgradeClicked()
        {
            //search for specific weapon
            for (int i = 0; i < m_PlayerWeaponsManager.m_WeaponSlots.Length; i++)
            {
                WeaponController weapon = m_PlayerWeaponsManager.m_WeaponSlots[i];
                if (weapon != null && weapon.name == "Ice beam(Clone)")
                {
                    iceBeam = weapon;
                    break;
                }
            }
            // Same two-level scheme as the basic beam, applied to the slot named Ice beam(Clone).
            if (iceBeam != null && MoneyManager.money >= iceBeamCost && iceBeamLevel < 2)
            {

                MoneyManager.money -= iceBeamCost;
                if (iceBeamLevel == 0)
                {
                    iceBeam.damageMulti = 1.2f;
                    iceBeamCost = 300;
                }
                else if (iceBeamLevel == 1)
                {
                    iceBeam.damageMulti = 1.5f;
                    iceBeamCost = 0;
                    iceBeamUpgradeButton.interactable = false;
                }

                iceBeamLevel += 1;
            }
        }
        public void OnFireBeamUpgradeClicked()
        {
            //search for specific weapon
            for (int i = 0; i < m_PlayerWeaponsManager.m_WeaponSlots.Length; i++)
            {
                WeaponController weapon = m_PlayerWeaponsManager.m_WeaponSlots[i];

                if (weapon != null && weapon.name == "Fire beam(Clone)")
                {
                    fireBeam = weapon;
                    break;
                }
            }
            // Same two-level scheme, applied to the slot named Fire beam(Clone).
            if (fireBeam != null && MoneyManager.money >= fireBeamCost && fireBeamLevel < 2)
            {

                MoneyManager.money -= fireBeamCost;
                if (fireBeamLevel == 0)
                {
                    fireBeam.damageMulti = 1.2f;
                    fireBeamCost = 300;
                }
                else if (fireBeamLevel == 1)
                {
                    fireBeam.damageMulti = 1.5f;
                    fireBeamCost = 0;
                    fireBeamUpgradeButton.interactable = false;
                }

                fireBeamLevel += 1;
            }
        }
        public void OnShockBeamUpgradeClicked()
        {
            //search for specific weapon
            for (int i = 0; i < m_PlayerWeaponsManager.m_WeaponSlots.Length; i++)
            {
                WeaponController weapon = m_PlayerWeaponsManager.m_WeaponSlots[i];

                if (weapon != null && weapon.name == "Shock beam(Clone)")
                {
                    shockBeam = weapon;
                    break;
                }
            }

            // Same two-level scheme, applied to the slot named Shock beam(Clone).
            if (shockBeam != null && MoneyManager.money >= shockBeamCost && shockBeamLevel < 2)
            {

                MoneyManager.money -= shockBeamCost;
                if (shockBeamLevel == 0)
                {
                    shockBeam.damageMulti = 1.2f;
                    shockBeamCost = 300;
                }
                else if (shockBeamLevel == 1)
                {
                    shockBeam.damageMulti = 1.5f;
                    shockBeamCost = 0;
                    shockBeamUpgradeButton.interactable = false;
                }

                shockBeamLevel += 1;
            }
        }
        public void OnWaveBeamUpgradeClicked()
        {
            // Level 0 is the pickup step. The click instantiates the pickup under the player,
            // moves to level 1, sets the next price to 300 and returns before the slot search.
            if (waveBeamLevel == 0)
            {
                Instantiate(waveBeamPickup, player.transform);
                waveBeamLevel += 1;
                waveBeamCost = 300;
                return;
            }
            //search for specific weapon
            for (int i = 0; i < m_PlayerWeaponsManager.m_WeaponSlots.Length; i++)
            {
                WeaponController weapon = m_PlayerWeaponsManager.m_WeaponSlots[i];

                if (weapon != null && weapon.name == "Wave beam(Clone)")
                {
                    waveBeam = weapon;
                    break;
                }
            }

            // Levels 1 and 2 are the damage upgrades. Paying 300 at level 1 sets damageMulti to
            // 1.2 and the price to 500; paying 500 at level 2 sets 1.5 and disables the button, so
            // level 3 is the cap.
            if (waveBeam != null && MoneyManager.money >= waveBeamCost && waveBeamLevel < 3)
            {

                MoneyManager.money -= waveBeamCost;
                if (waveBeamLevel == 1)
                {
                    waveBeam.damageMulti = 1.2f;
                    waveBeamCost = 500;
                }
                else if (waveBeamLevel == 2)
                {
                    waveBeam.damageMulti = 1.5f;
                    waveBeamCost = 0;
                    waveBeamUpgradeButton.interactable = false;
                }

                waveBeamLevel += 1;
            }
            
        }

        public void OnRestoreHealthClicked()
        {
            // Only money is checked here, since Update disables the button at full health; how
            // much health is actually restored is left to Health.Heal.
            if (MoneyManager.money >= restoreHealthCost)
            {
                MoneyManager.money -= restoreHealthCost;
                m_PlayerHealth.Heal(healthRestoreAmount);
            }
        }
        public void OnRestoreMissilesClicked()
        {
            if (MoneyManager.money >= restoreMissilesCost)
            {
                // The refill adds first and clamps afterwards. For example, 12 of 15 plus 10 gives
                // 22, which is cut back to 15, and the full 25 is charged either way.
                m_PlayerWeaponsManager.currentMissiles += missilesRestoreAmount;
                MoneyManager.money -= restoreMissilesCost;

                if (m_PlayerWeaponsManager.currentMissiles > m_PlayerWeaponsManager.maxMissiles)
                {
                    m_PlayerWeaponsManager.currentMissiles = m_PlayerWeaponsManager.maxMissiles;
                }
            }
        }
    }
}
