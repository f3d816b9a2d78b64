/*
 * Turns the fighter roster and the per-side score into compact text and back, using the invariant
 * culture throughout. Read and ReadScore skip any record they cannot parse instead of failing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace BattleArena.Core
{
    // Lists are ';'-separated records of ':'-separated fields, written with
    // invariant numbers so every peer parses the same bytes the host wrote.
    public static class Roster
    {
        public static string Write(IEnumerable<RosterEntry> list)
        {
            var b = new StringBuilder();
            foreach (var e in list)
            {
                // Field order is user, id, side, player flag, then home X, Y, Z, and Read depends
                // on this order. Coordinates keep at most two decimals, so 3.14159 is written as
                // 3.14 and reads back rounded.
                b.Append(e.User.ToString(CultureInfo.InvariantCulture)).Append(':')
                    .Append(e.Id.ToString(CultureInfo.InvariantCulture)).Append(':')
                    .Append(e.Side.ToString(CultureInfo.InvariantCulture)).Append(':')
                    .Append(e.IsPlayer ? '1' : '0').Append(':')
                    .Append(e.HomeX.ToString("0.##", CultureInfo.InvariantCulture)).Append(':')
                    .Append(e.HomeY.ToString("0.##", CultureInfo.InvariantCulture)).Append(':')
                    .Append(e.HomeZ.ToString("0.##", CultureInfo.InvariantCulture)).Append(';');
            }
            return b.ToString();
        }

        public static List<RosterEntry> Read(string s)
        {
            var list = new List<RosterEntry>();
            // A null or empty string yields an empty list.
            if (string.IsNullOrEmpty(s)) return list;
            foreach (var part in s.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var f = part.Split(':');
                // Records with fewer than seven fields are dropped; extra fields are ignored.
                if (f.Length < 7) continue;
                // A bad user, id or side drops the whole record, while a bad coordinate below only
                // leaves that coordinate at zero.
                if (!long.TryParse(f[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var user)) continue;
                if (!uint.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var id)) continue;
                if (!int.TryParse(f[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var side)) continue;
                float.TryParse(f[4], NumberStyles.Float, CultureInfo.InvariantCulture, out var x);
                float.TryParse(f[5], NumberStyles.Float, CultureInfo.InvariantCulture, out var y);
                float.TryParse(f[6], NumberStyles.Float, CultureInfo.InvariantCulture, out var z);
                // Any flag other than "1" reads as not a player.
                list.Add(new RosterEntry { User = user, Id = id, Side = side, IsPlayer = f[3] == "1", HomeX = x, HomeY = y, HomeZ = z });
            }
            return list;
        }

        // Scores are side:wins pairs, ','-separated.
        public static string WriteScore(IDictionary<int, int> score)
        {
            var b = new StringBuilder();
            // Every pair ends with a comma, the last one included; ReadScore drops the empty entry
            // this leaves.
            foreach (var kv in score)
                b.Append(kv.Key.ToString(CultureInfo.InvariantCulture)).Append(':')
                    .Append(kv.Value.ToString(CultureInfo.InvariantCulture)).Append(',');
            return b.ToString();
        }

        public static Dictionary<int, int> ReadScore(string s)
        {
            var d = new Dictionary<int, int>();
            if (string.IsNullOrEmpty(s)) return d;
            foreach (var part in s.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var f = part.Split(':');
                // Malformed or non-numeric pairs are skipped, and a side listed twice keeps its
                // last count.
                if (f.Length == 2 && int.TryParse(f[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var side)
                    && int.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var cnt))
                    d[side] = cnt;
            }
            return d;
        }
    }
}
