using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace BattleArena.Core
{
    public struct Wager
    {
        public long Player;   // who staked
        /// <summary>
        /// Payment keys on Player alone.
        /// </summary>
        public string Name;   // for the board and the chronicle; not trusted for payment
        public int Side;
        public int Stake;
    }

    /// <summary>
    /// Wagers on a fight: the house bonus, the experience boost, the payout table, and the wire
    /// forms of bets and debts. The bonus grows with what the table brings — more fighters, more
    /// wagers, more eyes — and is capped short of half.
    /// </summary>
    public static class Wagers
    {
        /// <summary>The house bonus with one bettor and two fighters; with no bettor there is none.</summary>
        public const float BaseBonus = 0.05f;
        public const float MaxBonus = 0.40f;

        /// <summary>Experience may be doubled at most.</summary>
        public const float MaxXpBoost = 1.00f;

        /// <summary>
        /// Example: 4 fighters, 3 bettors, 2 onlookers gives 0.05+0.04+0.06+0.04 = 0.19, capped at
        /// 0.40.
        /// </summary>
        public static float HouseBonus(int fighters, int bettors, int onlookers)
        {
            if (bettors <= 0) return 0;
            float raw = BaseBonus + 0.02f * Math.Max(0, fighters - 2) + 0.03f * Math.Max(0, bettors - 1) + 0.02f * Math.Max(0, onlookers);
            return Math.Min(MaxBonus, raw);
        }

        /// <summary>Experience multiplier: grows with bettors and, at half weight, with onlookers.</summary>
        public static float XpBoost(int bettors, int onlookers)
            => 1f + Math.Min(MaxXpBoost, 0.10f * Math.Max(0, bettors) + 0.05f * Math.Max(0, onlookers));

        /// <summary>
        /// The payout table. A refund, or no winner, returns every stake. Otherwise the pool is
        /// everything staked plus a house bonus on the capped stakes; the winning side splits it
        /// pro rata, and with a bonus each winner gets at least his stake plus one.
        /// </summary>
        public static Dictionary<long, int> Settle(IList<Wager> bets, int winner, bool refund, float bonus,
            int stakeCap, out int house)
        {
            house = 0;
            var payouts = new Dictionary<long, int>();
            if (bets == null || bets.Count == 0) return payouts;
            // A negative winner means nobody won, so every stake goes back.
            if (refund || winner < 0)
            {
                foreach (var w in bets) Add(payouts, w.Player, w.Stake);
                return payouts;
            }

            var won = bets.Where(w => w.Side == winner).ToList();
            // If no one backed the winner, nothing is paid out and house stays 0.
            if (won.Count == 0) return payouts;
            long every = bets.Sum(w => (long)w.Stake);
            // A stakeCap of 0 or less means no cap.
            long capped = bets.Sum(w => (long)Math.Min(w.Stake, stakeCap > 0 ? stakeCap : w.Stake));
            // Any bonus at all adds at least 1 to the pool.
            house = bonus > 0 ? Math.Max(1, (int)Math.Round(capped * bonus)) : 0;
            long backed = won.Sum(w => (long)w.Stake);
            foreach (var w in won)
            {
                // Long arithmetic keeps the product from overflowing. Example: pool 300+15, backed
                // 100, stake 40 gives 126.
                long part = (every + house) * w.Stake / Math.Max(1, backed);
                if (house > 0) part = Math.Max(part, w.Stake + 1);   // a man who called it beats a man who didn't
                // Clamped to int, and amounts for the same player are summed.
                Add(payouts, w.Player, (int)Math.Min(int.MaxValue, part));
            }
            return payouts;
        }

        private static void Add(Dictionary<long, int> d, long k, int v) { d.TryGetValue(k, out int x); d[k] = x + v; }

        /// <summary>A fighter may back only his own side, and nobody may back two sides.</summary>
        public static bool MayBet(IList<Wager> bets, long player, int side, int? ownSide)
        {
            if (ownSide.HasValue && ownSide.Value != side) return false;
            // A player who already staked on another side is refused.
            foreach (var w in bets) if (w.Player == player && w.Side != side) return false;
            return true;
        }

        /// <summary>Wire form: "player:side:stake:name;…"; the name loses its separators.</summary>
        public static string Write(IEnumerable<Wager> bets)
        {
            var sb = new StringBuilder();
            foreach (var w in bets) sb.Append(w.Player.ToString(CultureInfo.InvariantCulture)).Append(':')
                                      .Append(w.Side.ToString(CultureInfo.InvariantCulture)).Append(':')
                                      .Append(w.Stake.ToString(CultureInfo.InvariantCulture)).Append(':')
                                      .Append(Clean(w.Name)).Append(';');
            return sb.ToString();
        }

        public static List<Wager> Read(string s)
        {
            var list = new List<Wager>();
            if (string.IsNullOrEmpty(s)) return list;
            foreach (var part in s.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Limiting the split to 4 parts keeps a name that contains ':' in one piece.
                var p = part.Split(new[] { ':' }, 4);
                if (p.Length < 3) continue;
                if (!long.TryParse(p[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long player)) continue;
                if (!int.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int side)) continue;
                // Non-positive stakes are dropped, and so are malformed entries.
                if (!int.TryParse(p[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int stake) || stake <= 0) continue;
                list.Add(new Wager { Player = player, Side = side, Stake = stake, Name = p.Length > 3 ? p[3] : "" });
            }
            return list;
        }

        /// <summary>
        /// Debts travel as plain accounting: "player:owed;…", positive amounts only.
        /// </summary>
        public static string WriteOwed(IDictionary<long, int> owed)
        {
            var sb = new StringBuilder();
            foreach (var kv in owed) if (kv.Value > 0)
                sb.Append(kv.Key.ToString(CultureInfo.InvariantCulture)).Append(':')
                  .Append(kv.Value.ToString(CultureInfo.InvariantCulture)).Append(';');
            return sb.ToString();
        }

        public static Dictionary<long, int> ReadOwed(string s)
        {
            var d = new Dictionary<long, int>();
            if (string.IsNullOrEmpty(s)) return d;
            foreach (var part in s.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var p = part.Split(new[] { ':' });
                if (p.Length != 2) continue;
                if (!long.TryParse(p[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long player)) continue;
                if (!int.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int owed) || owed <= 0) continue;
                Add(d, player, owed);
            }
            return d;
        }

        /// <summary>
        /// Removes the separators used by the wire format so a name cannot break the record.
        /// </summary>
        private static string Clean(string name) => (name ?? "").Replace(":", " ").Replace(";", " ").Replace("\n", " ");
    }
}
