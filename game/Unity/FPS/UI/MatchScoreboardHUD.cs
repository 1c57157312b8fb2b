/*
 * Shows the match score, clock, goal, replay, kickoff and end-of-match banners, plus the local
 * player's respawn countdown. It does this by polling FootballGameManager.Instance and
 * NetworkPlayer.ActivePlayers every frame rather than reacting to events. Update writes score and
 * timer only while a match object exists; UpdateFlow then picks which banner set to show from the
 * match state, and UpdateRespawn decides the respawn line separately. Every label is optional,
 * because SetText and SetActiveText skip null references. The static Instance points at the most
 * recently awakened scoreboard and is cleared only by that same object on destroy.
 */
using System.Collections.Generic;
using FishNet.Object;
using Unity.FPS.Gameplay;
using UnityEngine;
using UnityEngine.InputSystem;
using TMPro;

namespace Unity.FPS.UI
{
    public class MatchScoreboardHUD : MonoBehaviour
    {
        public static MatchScoreboardHUD Instance { get; private set; }

        [Header("Scoreboard")]
        public TMP_Text ScoreText;
        public TMP_Text RedScoreText;
        public TMP_Text BlueScoreText;
        public TMP_Text TimerText;

        [Header("Match flow (optional)")]
        public TMP_Text GoalTitle;
        public TMP_Text GoalDetail;
        public TMP_Text ReplayLabel;
        public TMP_Text KickoffNumber;
        public TMP_Text KickoffLabel;
        public TMP_Text RespawnText;

        /// <summary>
        /// Puts the board in a neutral state before any match is found: banners and respawn line
        /// hidden, 0-0, and a fixed 5:00 clock.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            ClearFlow();
            SetScore(0, 0);
            if (TimerText != null)
            {
                TimerText.text = "5:00";
            }
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>
        /// With no match the score and clock keep their last values, while banners and the respawn
        /// line are cleared.
        /// </summary>
        private void Update()
        {
            FootballGameManager match = FootballGameManager.Instance;
            if (match != null)
            {
                SetScore(match.RedScore, match.BlueScore);
                RefreshTimer(match);
            }

            UpdateFlow(match);
            UpdateRespawn(match);
        }

        private void UpdateFlow(FootballGameManager match)
        {
            if (match == null)
            {
                ClearFlow();
                return;
            }

            // Seamless replay: must not paint the scoring/kickoff banners while
            // a goal replay is on screen, even if the server phase flips to
            // GoalFanfare/Kickoff meanwhile (that keeps the teams frozen).
            if (MatchUiState.ResultsOpen)
            {
                ClearFlow();
                return;
            }

            // The end-of-match check comes before the phase checks, so the result banner wins
            // whatever phase the server reports.
            if (match.MatchEnded)
            {
                string scoreLine = string.Format("{0} - {1}", match.RedScore, match.BlueScore);
                // WinningTeam is compared as an int; any value that is neither Red nor Blue shows
                // DRAW.
                if (match.WinningTeam == (int)ArenaTeam.Red)
                {
                    SetText(GoalTitle, "RED WINS!", true);
                    SetText(GoalDetail, "FULL TIME    " + scoreLine, true);
                }
                else if (match.WinningTeam == (int)ArenaTeam.Blue)
                {
                    SetText(GoalTitle, "BLUE WINS!", true);
                    SetText(GoalDetail, "FULL TIME    " + scoreLine, true);
                }
                else
                {
                    SetText(GoalTitle, "DRAW", true);
                    SetText(GoalDetail, "FULL TIME    " + scoreLine, true);
                }

                SetActiveText(ReplayLabel, false);
                SetActiveText(KickoffNumber, false);
                SetActiveText(KickoffLabel, false);
                return;
            }

            if (match.Phase == MatchPhase.GoalFanfare)
            {
                // Any scoring team other than Red is labelled BLUE.
                string team = match.ScoringTeam == ArenaTeam.Red ? "RED" : "BLUE";
                SetText(GoalTitle, "GOAL!", true);
                SetText(GoalDetail, string.Format("{0} SCORES    {1} - {2}", team, match.RedScore, match.BlueScore), true);
                SetActiveText(ReplayLabel, false);
                SetActiveText(KickoffNumber, false);
                SetActiveText(KickoffLabel, false);
            }
            else if (match.Phase == MatchPhase.Replay)
            {
                // Skip vote (single player = instant). Debounced like the pause
                // toggle: ignored while the pause menu owns Esc / this frame.
                if (!MatchUiState.PauseMenuOpen)
                {
                    Keyboard kb = Keyboard.current;
                    Gamepad gp = Gamepad.current;
                    if ((kb != null && kb.spaceKey.wasPressedThisFrame)
                        || (gp != null && gp.buttonSouth.wasPressedThisFrame))
                    {
                        // This only sends the request; LocalReplayVoteCast later switches the hint
                        // to the voted text.
                        match.RequestReplaySkip();
                    }
                }

                SetActiveText(GoalTitle, false);
                SetActiveText(GoalDetail, false);

                // A negative or unmatched scorer id yields null, which selects the header without
                // a name.
                string scorerName = ResolveScorerName(match.ScoringPlayerObjectId);
                string skipHint = match.LocalReplayVoteCast ? "VOTED TO SKIP" : "SPACE / A: SKIP";
                string replayHeader = string.IsNullOrEmpty(scorerName)
                    ? string.Format("REPLAY\n{0}  -  {1}", match.RedScore, match.BlueScore)
                    : string.Format("REPLAY — {0}\n{1}  -  {2}", scorerName, match.RedScore, match.BlueScore);

                // With a 2-1 score and one of two votes agreed before this client votes, the small
                // line reads "SPACE / A: SKIP  1/2 · ALL PLAYERS  |  C: CAMERA" at 65% size.
                SetText(
                    ReplayLabel,
                    replayHeader + string.Format(
                        "\n<size=65%>{0}  {1}/{2} · ALL PLAYERS  |  C: CAMERA</size>",
                        skipHint, match.ReplayVotesAgreed, match.ReplayVotesTotal),
                    true);

                SetActiveText(KickoffNumber, false);
                SetActiveText(KickoffLabel, false);
            }
            else if (match.Phase == MatchPhase.Kickoff)
            {
                SetActiveText(GoalTitle, false);
                SetActiveText(GoalDetail, false);
                SetActiveText(ReplayLabel, false);

                // Rounds up, so 2.3 seconds left shows 3. The value is clamped to 1, so the label
                // never shows 0 while the phase is still Kickoff.
                int countDown = Mathf.CeilToInt(match.PhaseTimeLeft);
                if (countDown < 1)
                {
                    countDown = 1;
                }

                SetText(KickoffNumber, countDown.ToString(), true);
                SetText(KickoffLabel, "GET READY", true);
            }
            else
            {
                // Covers every other phase. Only the banners are hidden; the respawn line is left
                // to UpdateRespawn.
                ClearFlowBanners();
            }
        }

        private void UpdateRespawn(FootballGameManager match)
        {
            // During frozen play the respawn countdown is hidden even if the local player is dead.
            if (match != null && match.IsPlayFrozen)
            {
                SetActiveText(RespawnText, false);
                return;
            }

            // The local player is the first non-null entry in ActivePlayers that this client owns.
            NetworkPlayer local = null;
            IReadOnlyList<NetworkPlayer> players = NetworkPlayer.ActivePlayers;
            for (int i = 0; i < players.Count; i++)
            {
                if (players[i] != null && players[i].IsOwner)
                {
                    local = players[i];
                    break;
                }
            }

            if (local == null || !local.IsDead)
            {
                SetActiveText(RespawnText, false);
                return;
            }

            // A countdown of 0.4 rounds up to 1 and 3.2 to 4, so the lowest value shown is
            // "RESPAWN  1".
            SetText(RespawnText, string.Format("RESPAWN  {0}", Mathf.Max(1, Mathf.CeilToInt(local.RespawnCountdown))), true);
        }

        private void SetScore(int red, int blue)
        {
            if (RedScoreText != null)
            {
                RedScoreText.text = string.Format("{0}", red);
            }

            if (BlueScoreText != null)
            {
                BlueScoreText.text = string.Format("{0}", blue);
            }
        }

        private void ClearFlow()
        {
            ClearFlowBanners();
            SetActiveText(RespawnText, false);
        }

        private void ClearFlowBanners()
        {
            SetActiveText(GoalTitle, false);
            SetActiveText(GoalDetail, false);
            SetActiveText(ReplayLabel, false);
            SetActiveText(KickoffNumber, false);
            SetActiveText(KickoffLabel, false);
        }

        /// <summary>
        /// Returns the display name of the spawned active player whose ObjectId matches. A negative
        /// id means no scorer and skips the search.
        /// </summary>
        private static string ResolveScorerName(int objectId)
        {
            if (objectId < 0)
            {
                return null;
            }

            IReadOnlyList<NetworkPlayer> players = NetworkPlayer.ActivePlayers;
            for (int i = 0; i < players.Count; i++)
            {
                NetworkPlayer player = players[i];
                if (player != null && player.IsSpawned && player.ObjectId == objectId)
                {
                    return player.DisplayName;
                }
            }

            return null;
        }

        private void RefreshTimer(FootballGameManager match)
        {
            if (TimerText == null || match == null)
            {
                return;
            }

            // Golden goal is checked first, so it replaces the clock even if unlimited time is
            // also set.
            if (match.GoldenGoalActive)
            {
                TimerText.text = "GOLDEN GOAL";
                return;
            }

            if (match.UnlimitedTime)
            {
                TimerText.text = "--:--";
                return;
            }

            // Rounds remaining time up and clamps at zero: 125.2 seconds becomes 126 and shows
            // "2:06", and a negative value shows "0:00".
            int seconds = Mathf.Max(0, Mathf.CeilToInt(match.MatchTimeRemaining));
            int minutes = seconds / 60;
            int rem = seconds % 60;
            TimerText.text = string.Format("{0}:{1:00}", minutes, rem);
        }

        /// <summary>
        /// Writes the text and sets the label's GameObject active state in one call; a null label
        /// is ignored.
        /// </summary>
        private static void SetText(TMP_Text label, string value, bool active)
        {
            if (label == null)
            {
                return;
            }

            label.text = value;
            label.gameObject.SetActive(active);
        }

        private static void SetActiveText(TMP_Text label, bool active)
        {
            if (label != null)
            {
                label.gameObject.SetActive(active);
            }
        }
    }
}
