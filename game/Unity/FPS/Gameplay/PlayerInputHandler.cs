using UnityEngine;
using UnityEngine.InputSystem;

namespace Unity.FPS.Gameplay
{
    /// <summary>
    /// Gameplay input of one player. A human reads keyboard, mouse and gamepad buttons through
    /// input actions; a bot (BotDriven) reads the Bot* fields its brain writes each frame.
    /// </summary>
    public class PlayerInputHandler : MonoBehaviour
    {
        [Tooltip("Multiplier applied to mouse look input")]
        public float LookSensitivity = 1f;

        [Tooltip("Inverts the vertical look")]
        public bool InvertYAxis;

        [Header("Bot input (written by ArenaBotBrain)")]
        public bool BotDriven;
        public bool BotFire;
        public bool BotJump;
        public bool BotSprint;
        public float BotLookX;
        public float BotLookY;

        /// <summary>Local move direction: x strafes, z goes forward.</summary>
        public Vector3 BotMove;

        // Mouse delta is in pixels; this scale makes 1 pixel turn 0.2 degrees at sensitivity 1
        // with the controller's rotation speed of 200.
        const float k_MouseLookScale = 0.001f;

        InputAction m_Move;
        InputAction m_Look;
        InputAction m_Jump;
        InputAction m_Fire;
        InputAction m_Aim;
        InputAction m_Sprint;
        InputAction m_Crouch;
        InputAction m_Dash;
        InputAction m_Scroll;

        NetworkPlayer m_NetworkPlayer;
        bool m_PreviousBotFire;

        void Awake()
        {
            m_NetworkPlayer = GetComponent<NetworkPlayer>();
        }

        void OnEnable()
        {
            EnsureActionsBound();
        }

        void LateUpdate()
        {
            // Bot fire edges are measured against the value the brain left last frame.
            m_PreviousBotFire = BotFire;
        }

        /// <summary>Creates the input actions once and enables them.</summary>
        public void EnsureActionsBound()
        {
            if (m_Move == null)
            {
                m_Move = new InputAction("Move", InputActionType.Value);
                m_Move.AddCompositeBinding("2DVector")
                    .With("Up", "<Keyboard>/w").With("Down", "<Keyboard>/s")
                    .With("Left", "<Keyboard>/a").With("Right", "<Keyboard>/d");
                m_Look = new InputAction("Look", InputActionType.Value, "<Mouse>/delta");
                m_Jump = new InputAction("Jump", InputActionType.Button, "<Keyboard>/space");
                m_Jump.AddBinding("<Gamepad>/buttonSouth");
                m_Fire = new InputAction("Fire", InputActionType.Button, "<Mouse>/leftButton");
                m_Fire.AddBinding("<Gamepad>/rightTrigger");
                m_Aim = new InputAction("Aim", InputActionType.Button, "<Mouse>/rightButton");
                m_Aim.AddBinding("<Gamepad>/leftTrigger");
                m_Sprint = new InputAction("Sprint", InputActionType.Button, "<Keyboard>/leftShift");
                m_Sprint.AddBinding("<Gamepad>/leftStickPress");
                m_Crouch = new InputAction("Crouch", InputActionType.Button, "<Keyboard>/c");
                m_Crouch.AddBinding("<Gamepad>/buttonEast");
                m_Dash = new InputAction("Dash", InputActionType.Button, "<Keyboard>/q");
                m_Dash.AddBinding("<Gamepad>/rightShoulder");
                m_Scroll = new InputAction("SwitchWeapon", InputActionType.Value, "<Mouse>/scroll");
            }

            m_Move.Enable();
            m_Look.Enable();
            m_Jump.Enable();
            m_Fire.Enable();
            m_Aim.Enable();
            m_Sprint.Enable();
            m_Crouch.Enable();
            m_Dash.Enable();
            m_Scroll.Enable();
        }

        public void ClearBotInput()
        {
            BotMove = Vector3.zero;
            BotLookX = 0f;
            BotLookY = 0f;
            BotFire = false;
            BotJump = false;
            BotSprint = false;
        }

        /// <summary>
        /// Human input counts only on the enabled handler of the local owner, and not while an
        /// overlay (chat, pause, results...) owns the input.
        /// </summary>
        bool CanProcessHumanInput()
        {
            if (BotDriven || !isActiveAndEnabled || m_Move == null)
                return false;
            if (m_NetworkPlayer != null && m_NetworkPlayer.IsSpawned && !m_NetworkPlayer.IsOwner)
                return false;
            return !MatchUiState.GameplayInputBlocked;
        }

        public Vector3 GetMoveInput()
        {
            if (BotDriven)
                return Vector3.ClampMagnitude(new Vector3(BotMove.x, 0f, BotMove.z), 1f);
            if (!CanProcessHumanInput())
                return Vector3.zero;
            Vector2 move = m_Move.ReadValue<Vector2>();
            return Vector3.ClampMagnitude(new Vector3(move.x, 0f, move.y), 1f);
        }

        public float GetLookInputsHorizontal()
        {
            if (BotDriven)
                return BotLookX;
            if (!CanProcessHumanInput())
                return 0f;
            return m_Look.ReadValue<Vector2>().x * k_MouseLookScale * LookSensitivity;
        }

        /// <summary>Positive looks down (the camera pitch grows); moving the mouse up looks up.</summary>
        public float GetLookInputsVertical()
        {
            if (BotDriven)
                return BotLookY;
            if (!CanProcessHumanInput())
                return 0f;
            float value = -m_Look.ReadValue<Vector2>().y * k_MouseLookScale * LookSensitivity;
            return InvertYAxis ? -value : value;
        }

        public bool GetJumpInputDown()
        {
            // The brain raises BotJump for a single frame, so the field itself is the press.
            if (BotDriven)
                return BotJump;
            return CanProcessHumanInput() && m_Jump.WasPressedThisFrame();
        }

        public bool GetJumpInputHeld()
        {
            if (BotDriven)
                return BotJump;
            return CanProcessHumanInput() && m_Jump.IsPressed();
        }

        public bool GetFireInputDown()
        {
            if (BotDriven)
                return BotFire && !m_PreviousBotFire;
            return CanProcessHumanInput() && m_Fire.WasPressedThisFrame();
        }

        public bool GetFireInputHeld()
        {
            if (BotDriven)
                return BotFire;
            return CanProcessHumanInput() && m_Fire.IsPressed();
        }

        public bool GetFireInputReleased()
        {
            if (BotDriven)
                return !BotFire && m_PreviousBotFire;
            return CanProcessHumanInput() && m_Fire.WasReleasedThisFrame();
        }

        public bool GetAimInputHeld()
        {
            return !BotDriven && CanProcessHumanInput() && m_Aim.IsPressed();
        }

        public bool GetSprintInputHeld()
        {
            if (BotDriven)
                return BotSprint;
            return CanProcessHumanInput() && m_Sprint.IsPressed();
        }

        public bool GetCrouchInputDown()
        {
            return !BotDriven && CanProcessHumanInput() && m_Crouch.WasPressedThisFrame();
        }

        public bool GetDashInputDown()
        {
            return !BotDriven && CanProcessHumanInput() && m_Dash.WasPressedThisFrame();
        }

        /// <summary>+1 for the next weapon, -1 for the previous one, 0 for none (mouse wheel).</summary>
        public int GetSwitchWeaponInput()
        {
            if (!CanProcessHumanInput())
                return 0;
            float scroll = m_Scroll.ReadValue<Vector2>().y;
            return scroll > 0.01f ? -1 : scroll < -0.01f ? 1 : 0;
        }

        /// <summary>The weapon number pressed this frame (1 to 9), or 0.</summary>
        public int GetSelectWeaponInput()
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null || !CanProcessHumanInput())
                return 0;
            for (int i = 0; i < 9; i++)
            {
                if (keyboard[Key.Digit1 + i].wasPressedThisFrame)
                    return i + 1;
            }
            return 0;
        }
    }
}
