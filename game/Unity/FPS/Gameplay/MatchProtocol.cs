using System.Collections.Generic;

namespace Unity.FPS.Gameplay
{
    /// <summary>Match network protocol version and the last protocol warning.</summary>
    public static class MatchProtocol
    {
        public const int Version = 4;
        public static string Warning { get; internal set; } = "";
    }

    /// <summary>Single authority for match countdown eligibility/timing.</summary>
    public static class MatchFlowRules
    {
        /// <summary>
        /// Returns 0 unless the match is eligible, has humans and every player is
        /// ready; otherwise the existing deadline, or now + duration when none is set.
        /// </summary>
        public static float Countdown(float now, float deadline, float duration, bool eligible, int ready, int total, int humans) =>
            !eligible || humans <= 0 || total <= 0 || ready != total ? 0f : deadline > 0f ? deadline : now + duration;
    }

    /// <summary>
    /// Allows at most 4 messages per connection in any 5-second sliding window.
    /// </summary>
    public sealed class MatchChatThrottle
    {
        readonly Dictionary<int, Queue<double>> timesByConnection = new Dictionary<int, Queue<double>>();
        public bool TryAccept(int connection, double now)
        {
            if (!timesByConnection.TryGetValue(connection, out var q)) timesByConnection[connection] = q = new Queue<double>();
            while (q.Count > 0 && now - q.Peek() >= 5) q.Dequeue();
            // A rejected message is not queued, so spamming does not extend the block.
            if (q.Count >= 4) return false;
            q.Enqueue(now);
            return true;
        }
        /// <summary>
        /// Queues are created per connection on first use and stay until Forget removes them.
        /// </summary>
        public void Forget(int connection) { timesByConnection.Remove(connection); }
    }
}
