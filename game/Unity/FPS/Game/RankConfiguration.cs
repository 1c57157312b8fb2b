/*
 * Holds ranked-play tuning as an asset loaded once from Resources. It turns a rating and a
 * games-played count into a rating change, a title and an emblem. While games is below
 * PlacementMatches, all three treat the player as in placements. Tiers are scanned in array order
 * and the last one whose MinimumRating the rating reaches is used, so results are only meaningful
 * when the array is sorted by ascending minimum.
 */
namespace Unity.FPS.Game
{
    [UnityEngine.CreateAssetMenu(menuName = "PitchFire/Rank Configuration")]
    public class RankConfiguration : UnityEngine.ScriptableObject
    {
        public bool Enabled = true;
        [UnityEngine.Min(0)] public int StartingRating = 600;
        [UnityEngine.Min(1)] public int PlacementMatches = 10;
        [UnityEngine.Min(1)] public int WinGain = 25;
        [UnityEngine.Min(1)] public int LossCost = 25;
        [UnityEngine.Min(1)] public int PlacementGain = 50;
        [UnityEngine.Range(1, 4)] public int RanksPerTier = 3;
        [UnityEngine.Range(1, 4)] public int DivisionsPerRank = 4;
        public UnityEngine.Sprite UnrankedEmblem;
        public Tier[] Tiers = { new Tier { Name = "BRONZE" }, new Tier { Name = "SILVER", MinimumRating = 300 }, new Tier { Name = "GOLD", MinimumRating = 600 }, new Tier { Name = "PLATINUM", MinimumRating = 900 }, new Tier { Name = "DIAMOND", MinimumRating = 1200 }, new Tier { Name = "CHAMPION", MinimumRating = 1500 }, new Tier { Name = "GRAND CHAMPION", MinimumRating = 1800 }, new Tier { Name = "PITCHFIRE LEGEND", MinimumRating = 2100 } };

        [System.Serializable] public class Tier { public string Name; public int MinimumRating; public UnityEngine.Color Color = UnityEngine.Color.white; public UnityEngine.Sprite Emblem; }
        private static RankConfiguration cached;
        /// <summary>
        /// Returns UnrankedEmblem during placements or when the rating is below every tier; a
        /// matching tier with no Emblem assigned yields null.
        /// </summary>
        public UnityEngine.Sprite GetEmblem(int rating, int games) { if (games < PlacementMatches) return UnrankedEmblem; UnityEngine.Sprite sprite = UnrankedEmblem; foreach (var tier in Tiers) if (tier != null && rating >= tier.MinimumRating) sprite = tier.Emblem; return sprite; }
        /// <summary>
        /// A failed load leaves the cache null, so the Resources lookup is retried on the next
        /// access.
        /// </summary>
        public static RankConfiguration Instance => cached != null ? cached : cached = UnityEngine.Resources.Load<RankConfiguration>("RankConfiguration");
        /// <summary>
        /// Only the sign of result matters: zero gives 0, positive a gain and negative a loss.
        /// During placements, wins and losses both use PlacementGain. A loss never takes the rating
        /// below zero: rating 10 with LossCost 25 returns -10.
        /// </summary>
        public int Delta(int rating, int games, int result) { if (result == 0) return 0; int base_ = games < PlacementMatches ? UnityEngine.Mathf.Max(1, PlacementGain) : result > 0 ? UnityEngine.Mathf.Max(1, WinGain) : UnityEngine.Mathf.Max(1, LossCost); return result < 0 ? -UnityEngine.Mathf.Min(UnityEngine.Mathf.Max(0, rating), base_) : base_; }
        public string Title(int rating, int games)
        {
            if (games < PlacementMatches) return "UNRANKED • PLACEMENTS " + games + "/" + PlacementMatches;
            if (Tiers == null || Tiers.Length == 0) return "RATING " + rating;
            int tier = 0; for (int i = 0; i < Tiers.Length; i++) if (Tiers[i] != null && rating >= Tiers[i].MinimumRating) tier = i;
            if (tier == Tiers.Length - 1) return Tiers[tier].Name;
            int ranks = UnityEngine.Mathf.Clamp(RanksPerTier, 1, 4), divisions = UnityEngine.Mathf.Clamp(DivisionsPerRank, 1, 4);
            // Progress is the fraction of the way to the next tier's minimum; Max(1, ...) avoids
            // dividing by zero when two tiers share a minimum.
            float progress = UnityEngine.Mathf.Clamp01((rating - Tiers[tier].MinimumRating) / (float)UnityEngine.Mathf.Max(1, Tiers[tier + 1].MinimumRating - Tiers[tier].MinimumRating));
            // With the default tiers, 3 ranks and 4 divisions, rating 750 sits in GOLD (600) below
            // PLATINUM (900). Progress is 150/300 = 0.5 and step is floor(6) = 6, giving rank II
            // (6/4 = 1) and division III (6%4 = 2). The Min keeps progress 1.0 at step 11 rather
            // than 12.
            int step = UnityEngine.Mathf.Min(ranks * divisions - 1, UnityEngine.Mathf.FloorToInt(progress * ranks * divisions));
            string[] roman = { "I", "II", "III", "IV" };
            return Tiers[tier].Name + " " + roman[step / divisions] + " • DIVISION " + roman[step % divisions];
        }
    }
}
