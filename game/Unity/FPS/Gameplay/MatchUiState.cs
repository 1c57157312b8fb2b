/*
 * Process-wide UI flags that menus set and that gameplay and HUD code read. GameplayInputBlocked
 * combines several of them into one input gate, and PlayerHudHidden folds spectating into the HUD
 * flag.
 */
namespace Unity.FPS.Gameplay
{
    public static class MatchUiState
    {
        public static bool ConnectionRecoveryActive { get; set; }
        public static bool PauseMenuOpen { get; set; }
        public static bool ScoreboardOpen { get; set; }
        public static bool ScoreboardCursorOpen { get; set; }
        public static bool QuickChatOpen { get; set; }
        public static bool ChatOpen { get; set; }
        /// <summary>
        /// -1 means no frame has been recorded.
        /// </summary>
        public static int ChatEscapeFrame { get; set; } = -1;
        public static int QuickChatConsumedFrame { get; set; } = -1;
        public static bool ResultsOpen { get; set; }
        public static bool CaptureInputBlocked { get; set; }
        public static bool AdministrationOpen { get; set; }
        public static string ConnectionStatus { get; set; } = "";
        public static bool Spectating { get; set; }
        public static bool ReportOpen { get; set; }
        /// <summary>
        /// ScoreboardOpen and QuickChatOpen do not block input on their own; ScoreboardCursorOpen
        /// does.
        /// </summary>
        public static bool GameplayInputBlocked
        {
            get
            {
                return Spectating || AdministrationOpen || CaptureInputBlocked || ConnectionRecoveryActive ||
                    PauseMenuOpen || ChatOpen || ResultsOpen || ScoreboardCursorOpen || ReportOpen;
            }
        }
        static bool playerHudHidden;
        /// <summary>
        /// While spectating the HUD reads as hidden, whatever value was set.
        /// </summary>
        public static bool PlayerHudHidden { get { return Spectating || playerHudHidden; } set { playerHudHidden = value; } }
    }
}
