/*
 * Decides a round or a match from fighter states and score tallies, giving a side number, Open
 * (-1, undecided) or Draw (-2).
 */
using System.Collections.Generic;
using System.Linq;

namespace BattleArena.Core
{
    public static class Outcome
    {
        public const int Open = -1;
        public const int Draw = -2;

        /// <summary>
        /// Gathers the distinct sides that still have someone standing: none gives Draw, exactly
        /// one wins, and two or more stay Open.
        /// </summary>
        public static int LastStanding(IList<FighterState> all)
        {
            var alive = all.Where(f => f.Standing).Select(f => f.Side).Distinct().ToList();
            if (alive.Count == 0) return Draw;
            return alive.Count == 1 ? alive[0] : Open;
        }

        public static int ByHealth(IList<FighterState> all)
        {
            // Fallen fighters count as zero in their side's average; top averages closer than
            // 0.005, such as 50 and 49.996, give Draw.
            var sides = all.GroupBy(f => f.Side)
                .Select(g => (Side: g.Key, Avg: g.Average(f => f.Standing ? f.Health : 0f)))
                .OrderByDescending(t => t.Avg)
                .ToList();

            if (sides.Count == 0) return Draw;
            if (sides.Count == 1) return sides[0].Side;
            if (sides[0].Avg - sides[1].Avg < 0.005f) return Draw;
            return sides[0].Side;
        }

        public static int MatchWinner(IDictionary<int, int> score, int winsNeeded)
        {
            // Returns the first side, in the dictionary's order, that has reached the win count.
            foreach (var kv in score)
                if (kv.Value >= winsNeeded) return kv.Key;
            return Open;
        }
    }
}
