using System.Collections.Generic;

namespace Unity.FPS.Gameplay
{
    /// <summary>
    /// Unanimity tracker for skipping a replay. Bots always count as having agreed. Stateless about
    /// which connections are bots - the host supplies that count.
    /// </summary>
    public sealed class ReplaySkipVotes
    {
        readonly HashSet<int> m_Agreed = new HashSet<int>();
        int m_Sequence;

        public void Begin(int sequence)
        {
            m_Sequence = sequence;
            // Votes never carry over into the next replay's round.
            m_Agreed.Clear();
        }

        public bool Vote(int playerId, int sequence)
            => sequence == m_Sequence && m_Agreed.Add(playerId);

        public int CountAgreed(IReadOnlyList<int> humans, int bots)
        {
            int agreed = bots;
            for (int i = 0; i < humans.Count; i++)
            {
                if (m_Agreed.Contains(humans[i]))
                    agreed++;
            }

            return agreed;
        }

        public bool IsUnanimous(IReadOnlyList<int> humans, int bots)
            => humans.Count + bots > 0 && CountAgreed(humans, bots) == humans.Count + bots;
    }
}
