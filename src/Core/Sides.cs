using System;
using System.Collections.Generic;
using System.Linq;

namespace BattleArena.Core
{
    /// <summary>
    /// Forms a line-up from a set of entrants: which side each entrant fights for, and what kind of
    /// fight the set makes. Pure: no engine state is read.
    /// </summary>
    public static class Sides
    {
        public const int Colors = 8;

        /// <summary>First side number handed to a group or a lone soul — clear of the eight colours.</summary>
        public const int FirstParty = Colors * 2;

        /// <summary>
        /// Returns the fight mode and fills sideOf with entrant id to side; fewer than two
        /// entrants, or fewer than two distinct sides, yields Mode.None and an empty map.
        /// </summary>
        public static Mode Form(IList<Entrant> all, ModeChoice choice, out Dictionary<string, int> sideOf)
        {
            sideOf = new Dictionary<string, int>();
            if (all == null || all.Count < 2) return Mode.None;
            // Party numbers start at 16 and only grow, so they never collide with a colour side (0
            // to 7).
            int party = FirstParty;

            if (choice == ModeChoice.EachAlone)
            {
                foreach (var e in all) sideOf[e.Id] = party++;
                return Mode.FreeForAll;
            }

            var lone = all.Where(e => e.Alone).ToList();
            var groups = all.Where(e => !e.Alone).ToList();
            Mode mode = Mode.None;

            if (groups.Count > 0)
            {
                int distinct = groups.Select(e => e.Color).Distinct().Count();
                // Two or more colours, or an explicit choice of rooms, makes the colours
                // themselves the sides.
                if (distinct >= 2 || choice == ModeChoice.Rooms)
                {
                    foreach (var e in groups) sideOf[e.Id] = e.Color;
                    // A duel needs every group entrant to be a player and each colour to hold
                    // exactly one.
                    mode = groups.All(e => e.IsPlayer) &&
                           groups.GroupBy(e => e.Color).All(g => g.Count() == 1) ? Mode.Duel : Mode.Teams;
                }
                else
                {
                    // A single colour: each person is a side of his own, his beasts fight beside him.
                    var person = new Dictionary<string, int>();
                    foreach (var e in groups.Where(e => e.IsPlayer))
                        if (!string.IsNullOrEmpty(e.PlayerName) && !person.ContainsKey(e.PlayerName))
                            person[e.PlayerName] = party++;
                    bool dual = false;
                    foreach (var e in groups)
                    {
                        int s;
                        // Every named player got a party number in the loop above, so this lookup
                        // cannot miss.
                        if (e.IsPlayer && !string.IsNullOrEmpty(e.PlayerName)) s = person[e.PlayerName];
                        else if (!e.IsPlayer && !string.IsNullOrEmpty(e.Follows) && person.TryGetValue(e.Follows, out var o))
                        { s = o; dual = true; }
                        else s = party++;
                        sideOf[e.Id] = s;
                    }
                    // Lords when at least one beast joined its person; otherwise everyone stands
                    // alone.
                    mode = dual ? Mode.Lords : Mode.FreeForAll;
                }
            }

            // Each lone soul is a side of its own, in room order; one that carries joins the person
            // it follows in its room, or stands alone when there is none.
            var byRoom = lone.Where(e => !e.Carries).OrderBy(e => e.Room, StringComparer.Ordinal);
            // Ordinal room order keeps the numbering the same on every machine for the same
            // entrants.
            foreach (var e in byRoom) sideOf[e.Id] = party++;
            foreach (var e in lone.Where(e => e.Carries))
            {
                // Only a lone player in the same room counts; a follower that is not lone is never
                // matched here.
                var person = lone.FirstOrDefault(o => o.IsPlayer && o.Room == e.Room && o.PlayerName == e.Follows);
                sideOf[e.Id] = person != null ? sideOf[person.Id] : party++;
            }

            // One side cannot fight itself, so a line-up that collapses to one side is discarded.
            if (sideOf.Values.Distinct().Count() < 2) { sideOf.Clear(); return Mode.None; }
            // Any lone entrant turns the whole fight into a free-for-all, whatever the groups
            // formed.
            return lone.Count > 0 ? Mode.FreeForAll : mode;
        }

        /// <summary>Rooms holding two or more lone entrants that carry nothing.</summary>
        public static HashSet<string> Crowded(IList<Entrant> all)
        {
            var crowded = new HashSet<string>();
            if (all == null) return crowded;
            foreach (var g in all.Where(e => e.Alone && e.Room != null).GroupBy(e => e.Room))
                if (g.Count(e => !e.Carries) > 1) crowded.Add(g.Key);
            return crowded;
        }

        public static bool IsColor(int side) => side >= 0 && side < Colors;
    }
}
