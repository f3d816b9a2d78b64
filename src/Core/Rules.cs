/*
 * Parses hand-typed recipe, station and name lists, sizes drawn rings, and packs match settings
 * into one int. Parsing is lenient: bad amounts or levels fall back to 1 and empty pieces are
 * skipped. MatchRules clamps its indices into its choice tables both when packing and unpacking,
 * so a stored value always maps to a real choice.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BattleArena.Core
{
    public static class RecipeText
    {
        // "Wood:2, Stone:4" -> pairs. Accepts , and ; as separators so
        // it tolerates being typed by a human.
        public static List<KeyValuePair<string, int>> Parse(string s)
        {
            var pairs = new List<KeyValuePair<string, int>>();
            if (string.IsNullOrWhiteSpace(s)) return pairs;

            foreach (var raw in s.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Text after a second colon is ignored; a missing or unparsable amount counts as
                // 1, so "Resin" and "Resin:x" both give Resin:1, while zero or negative amounts
                // drop the item. Repeated names stay as separate pairs.
                var seg = raw.Split(':');
                var name = seg[0].Trim();
                if (name.Length == 0) continue;

                int amount = 1;
                if (seg.Length > 1 && !int.TryParse(seg[1].Trim(), out amount)) amount = 1;
                if (amount <= 0) continue;

                pairs.Add(new KeyValuePair<string, int>(name, amount));
            }
            return pairs;
        }

        // "name:level" -> the station and its level, which is at least 1.
        public static KeyValuePair<string, int> Station(string s)
        {
            // Blank input gives an empty name at level 1; "forge:0" and "forge:x" also give level
            // 1.
            if (string.IsNullOrWhiteSpace(s)) return new KeyValuePair<string, int>("", 1);
            var seg = s.Split(':');
            int level = 1;
            if (seg.Length > 1 && !int.TryParse(seg[1].Trim(), out level)) level = 1;
            return new KeyValuePair<string, int>(seg[0].Trim(), Math.Max(1, level));
        }

        /// <summary>
        /// Trimmed names go into a case-insensitive set, so "Wood" and "wood" count once.
        /// </summary>
        public static HashSet<string> Names(string s)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(s)) return set;
            foreach (var raw in s.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                if (raw.Trim().Length > 0) set.Add(raw.Trim());
            return set;
        }
    }

    // How many segments a drawn ring gets, from a template's density per meter.
    public static class RingRules
    {
        public const float DefaultPerMeter = 0.6f;
        public const int MinSegments = 12;
        public const int MaxSegments = 200;
        public const float MinRadius = 0.5f;

        /// <summary>
        /// Density is the template's segments over its circumference: 24 segments at radius 4 give
        /// 24 / (2π·4) ≈ 0.95 per meter. A missing or degenerate template falls back to
        /// DefaultPerMeter.
        /// </summary>
        public static float PerMeter(int templateSegments, float templateRadius)
        {
            if (templateSegments <= 0 || float.IsNaN(templateRadius) || templateRadius <= 0.1f)
                return DefaultPerMeter;
            float v = templateSegments / (2f * (float)Math.PI * templateRadius);
            return float.IsNaN(v) || float.IsInfinity(v) || v <= 0f ? DefaultPerMeter : v;
        }

        // Never below MinRadius; a NaN or infinite radius gives MinRadius.
        public static float DrawRadius(float radius)
        {
            return float.IsNaN(radius) || float.IsInfinity(radius) || radius < MinRadius ? MinRadius : radius;
        }

        /// <summary>
        /// Segments follow the circumference: radius 10 at 0.6 per meter gives 37.7, rounded to 38;
        /// radius 1 gives 3.8, raised to MinSegments 12; huge rings stop at MaxSegments 200.
        /// </summary>
        public static int SegmentCount(float radius, float perMeter)
        {
            if (float.IsNaN(perMeter) || perMeter <= 0f) perMeter = DefaultPerMeter;
            double c = 2d * Math.PI * DrawRadius(radius) * perMeter;
            double n = Math.Round(c);
            return (int)Math.Max(MinSegments, Math.Min(MaxSegments, n));
        }
    }

    // What a match is fought with, packed into one int.
    public struct MatchRules : IEquatable<MatchRules>
    {
        public static readonly int[] TimeLimits = { 0, 2, 3, 5, 10, 15 }; // minutes; 0 = no limit
        public static readonly int[] RoundChoices = { 1, 3, 5 };

        public DeathRule Death;
        public int TimeIndex;
        public int RoundsIndex;
        public ModeChoice Mode;

        public static MatchRules Default => new MatchRules
        {
            Death = DeathRule.Spare, TimeIndex = 3, RoundsIndex = 0, Mode = ModeChoice.Auto,
        };

        /// <summary>
        /// Indices are clamped on read, so a TimeIndex of 9 reports the last choice, 15 minutes.
        /// </summary>
        public int TimeLimitMinutes => TimeLimits[Clamp(TimeIndex, TimeLimits.Length)];
        public int Rounds => RoundChoices[Clamp(RoundsIndex, RoundChoices.Length)];
        /// <summary>
        /// A majority of the rounds: 1 needs 1, 3 need 2, and 5 need 3.
        /// </summary>
        public int WinsNeeded => Rounds / 2 + 1;

        // Bit 0 marks a value written by this layout; bits 1-3 hold the death rule,
        // 4-7 the time, 8-10 the rounds and 11-13 the mode.
        public int Pack()
        {
            return 1
                | ((int)Death & 7) << 1
                | (Clamp(TimeIndex, TimeLimits.Length) & 15) << 4
                | (Clamp(RoundsIndex, RoundChoices.Length) & 7) << 8
                | ((int)Mode & 7) << 11;
        }

        public static MatchRules Unpack(int v)
        {
            // An int without bit 0, such as a zero never written by Pack, yields Default.
            if ((v & 1) == 0) return Default;
            var r = new MatchRules
            {
                Death = (DeathRule)((v >> 1) & 7),
                TimeIndex = (v >> 4) & 15,
                RoundsIndex = (v >> 8) & 7,
                Mode = (ModeChoice)((v >> 11) & 7),
            };
            // Death and mode values above 2 fall back to Spare and Auto; the four-bit time field
            // can hold 15 but is clamped to the six choices.
            if ((int)r.Death > 2) r.Death = DeathRule.Spare;
            if ((int)r.Mode > 2) r.Mode = ModeChoice.Auto;
            r.TimeIndex = Clamp(r.TimeIndex, TimeLimits.Length);
            r.RoundsIndex = Clamp(r.RoundsIndex, RoundChoices.Length);
            return r;
        }

        // Whether a fighter who loses is spared under the death rule.
        public bool Spares(bool player) => Death == DeathRule.Spare || (Death == DeathRule.BeastsDie && player);

        private static int Clamp(int i, int n) => i < 0 ? 0 : (i < n ? i : n - 1);

        /// <summary>
        /// Equality and hash compare packed values, so with other fields equal, indices that clamp
        /// to the same choice, such as TimeIndex 5 and 7, count as equal.
        /// </summary>
        public bool Equals(MatchRules o) => Pack() == o.Pack();
        public override bool Equals(object obj) => obj is MatchRules r && Equals(r);
        public override int GetHashCode() => Pack();
    }

    // One queued fighter.
    public sealed class Entrant
    {
        public string Id;
        public int Color;
        public bool IsPlayer;
        public string PlayerName;
        public string Follows;   // the name of the player this one follows
        public bool Alone;
        public string Room;
        public bool Carries;
    }
}
