/*
 * Keeps a world-space TextMeshPro label over a networked player. LateUpdate hides it for unspawned
 * players, party lobby mode and the locally owned human player outside replay presentation.
 * Otherwise it syncs the text to DisplayName and the colour to the team, places the label above
 * the head bone or a fixed offset, and copies the viewer camera's rotation. The viewer is the
 * replay camera if active, else a first-person camera cached statically and searched for at most
 * every half second.
 */
using Unity.FPS.Gameplay;
using TMPro;
using UnityEngine;

namespace Unity.FPS.Gameplay
{
    /// <summary>NetworkPlayer 위에 표시되고 보는 카메라를 향하는 월드 스페이스 이름 라벨.</summary>
    [DefaultExecutionOrder(32500)]
    public class PlayerNameTag : MonoBehaviour
    {
        /// <summary>
        /// Team tints; any team other than Red shows blue.
        /// </summary>
        private static readonly Color RedColor = new Color(1f, 0.45f, 0.4f, 1f);
        private static readonly Color BlueColor = new Color(0.45f, 0.7f, 1f, 1f);

        [Tooltip("NameTag transform under the player (world-space billboard root).")]
        public Transform LabelRoot;
        [Tooltip("TextMeshPro on the NameTag object.")]
        public TextMeshPro Label;
        public float HeightOffset = 2.35f;

        NetworkPlayer m_Player;
        PlayerAnimDriver m_Anim;
        /// <summary>
        /// Static, so one search serves every name tag in the scene.
        /// </summary>
        static Camera s_CachedLocalFpCamera;
        /// <summary>
        /// Unscaled time keeps the search throttle running while timeScale is zero.
        /// </summary>
        static float s_NextFpCameraSearch;

        void Awake()
        {
            m_Player = GetComponent<NetworkPlayer>();
            m_Anim = GetComponent<PlayerAnimDriver>();

            if (LabelRoot == null)
            {
                // Falls back to a direct child named "NameTag" when nothing is assigned.
                LabelRoot = transform.Find("NameTag");
            }

            if (Label == null && LabelRoot != null)
            {
                Label = LabelRoot.GetComponent<TextMeshPro>();
            }
        }

        void LateUpdate()
        {
            if (Label == null || LabelRoot == null || m_Player == null)
            {
                return;
            }

            bool show = ShouldShow();
            // SetActive only on change, avoiding a call every frame.
            if (LabelRoot.gameObject.activeSelf != show)
            {
                LabelRoot.gameObject.SetActive(show);
            }

            if (!show)
            {
                return;
            }

            string name = m_Player.DisplayName;
            // Comparing first avoids assigning unchanged text each frame.
            if (Label.text != name)
            {
                Label.text = name;
            }

            Color tint = m_Player.Team == ArenaTeam.Red ? RedColor : BlueColor;
            if (Label.color != tint)
            {
                Label.color = tint;
            }

            LabelRoot.position = ResolveAnchor();
            FaceViewerCamera();
        }

        /// <summary>
        /// Updates only the text; visibility, colour and position wait for the next LateUpdate.
        /// </summary>
        public void Refresh()
        {
            if (Label != null && m_Player != null)
            {
                Label.text = m_Player.DisplayName;
            }
        }

        bool ShouldShow()
        {
            if (!m_Player.IsSpawned)
            {
                return false;
            }

            if (m_Player.IsPartyLobbyMode)
            {
                return false;
            }

            // 로컬 플레이어의 POV에서는 자기 자신의 이름표를 숨깁니다(봇과 리플레이 연출 중에는 표시).
            if (m_Player.IsOwner && !m_Player.IsBot && !m_Player.IsReplayPresentation)
            {
                return false;
            }

            return true;
        }

        void FaceViewerCamera()
        {
            Camera camera = ResolveViewerCamera();
            if (camera == null)
            {
                return;
            }

            // 카메라 포워드에 평행 → 화면을 그대로 마주하는 라벨(제자리에서 회전해도 일관되게 유지).
            LabelRoot.rotation = camera.transform.rotation;
        }

        Vector3 ResolveAnchor()
        {
            if (m_Anim != null)
            {
                Transform head = m_Anim.GetHeadBone();
                if (head != null)
                {
                    // Head bone plus 0.35 follows crouching and animation; without it the tag sits
                    // HeightOffset (2.35 by default) above the root.
                    return head.position + Vector3.up * 0.35f;
                }
            }

            return transform.position + Vector3.up * HeightOffset;
        }

        static Camera ResolveViewerCamera()
        {
            // A live replay camera always wins, so tags face the replay view.
            Camera replay = GoalReplayDirector.ActiveCamera;
            if (replay != null && replay.isActiveAndEnabled)
            {
                return replay;
            }

            if (s_CachedLocalFpCamera != null && s_CachedLocalFpCamera.isActiveAndEnabled)
            {
                return s_CachedLocalFpCamera;
            }

            // The search runs at most once per 0.5 s while no cached camera is active.
            if (Time.unscaledTime >= s_NextFpCameraSearch)
            {
                s_NextFpCameraSearch = Time.unscaledTime + 0.5f;
                s_CachedLocalFpCamera = FindLocalFirstPersonCamera();
            }

            if (s_CachedLocalFpCamera != null && s_CachedLocalFpCamera.isActiveAndEnabled)
            {
                return s_CachedLocalFpCamera;
            }

            return null;
        }

        static Camera FindLocalFirstPersonCamera()
        {
            // Uses the first spawned, owned, non-bot player: its controller camera, else an
            // enabled camera tagged MainCamera, else any enabled camera among children, inactive
            // ones included.
            System.Collections.Generic.IReadOnlyList<NetworkPlayer> players = NetworkPlayer.ActivePlayers;
            for (int i = 0; i < players.Count; i++)
            {
                NetworkPlayer player = players[i];
                if (player == null || !player.IsSpawned || !player.IsOwner || player.IsBot)
                {
                    continue;
                }

                PlayerCharacterController pcc = player.GetComponent<PlayerCharacterController>();
                if (pcc != null && pcc.PlayerCamera != null && pcc.PlayerCamera.enabled)
                {
                    return pcc.PlayerCamera;
                }

                Camera[] cams = player.GetComponentsInChildren<Camera>(true);
                for (int c = 0; c < cams.Length; c++)
                {
                    if (cams[c] != null && cams[c].enabled && cams[c].CompareTag("MainCamera"))
                    {
                        return cams[c];
                    }
                }

                for (int c = 0; c < cams.Length; c++)
                {
                    if (cams[c] != null && cams[c].enabled)
                    {
                        return cams[c];
                    }
                }
            }

            return null;
        }
    }
}
