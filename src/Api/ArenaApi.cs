using System;
using System.Collections.Generic;
using System.Linq;
using BattleArena.Core;
using BattleArena.Gameplay;
using UnityEngine;

namespace BattleArena.Api
{
    /// <summary>
    /// The arena's public seam for other mods. The mutating calls act only as the given character,
    /// who must already be allowed to work the desk himself — nothing a mod could not do by hand.
    /// Desks are reached by nearest-to-a-point or by enumeration; plain components and values cross
    /// the contract.
    /// </summary>
    public static class ArenaApi
    {
        /// <summary>
        /// Contract version of this API.
        /// </summary>
        public const int Version = 1;

        public static Component NearestDesk(Vector3 at) => Desk.Nearest(at);

        public static List<Component> AllDesks()
            => Desk.All.Where(d => d != null && d.Valid).Cast<Component>().ToList();

        /// <summary>Desk → "Idle" | "Countdown" | "Fight" | "Result", or "" for anything not ours.</summary>
        public static string PhaseOf(Component desk) => As(desk)?.Phase.ToString() ?? "";

        /// <summary>One line of everything a watcher gets from the desk's screen.</summary>
        public static string StatusOf(Component desk) => As(desk)?.StatusLine() ?? "";

        /// <summary>May the operator pull the lever now: idle and the line-up is a fight.</summary>
        public static bool CanStart(Component desk)
        {
            var d = As(desk);
            // Evaluates the line-up live, so the answer can change as entrants move.
            return d != null && d.Phase == Phase.Idle && d.LineUpNow().Mode != Mode.None;
        }

        /// <summary>Seconds until the scheduled start, or -1 when none is scheduled.</summary>
        public static float StartIn(Component desk) => As(desk)?.StartIn ?? -1f;

        /// <summary>The moderator's name right now, or "" when none is present.</summary>
        public static string ModeratorOf(Component desk)
        {
            var d = As(desk);
            // A moderator who is set but absent counts as none.
            return d != null && d.ModeratorId != 0 && d.ModeratorPresent ? d.ModeratorName : "";
        }

        public static bool MayOperate(Component desk, Character who)
        {
            var d = As(desk);
            // Permission is checked against the desk's own rule for this character.
            return d != null && who != null && d.MayOperate(Desk.OperatorId(who));
        }

        /// <summary>Step forward and moderate.</summary>
        public static bool TakeModeration(Component desk, Character who)
            => Do(desk, who, d => d.SendModerate(who, true));

        public static bool ReleaseModeration(Component desk, Character who)
            => Do(desk, who, d => d.SendModerate(who, false));

        /// <summary>Pull the lever now.</summary>
        public static bool StartNow(Component desk, Character who)
            => Do(desk, who, d => d.PullLever(who));

        /// <summary>Schedules the start in `seconds`.</summary>
        public static bool StartIn(Component desk, Character who, int seconds)
            => seconds > 0 && Do(desk, who, d => d.SendSchedule(who, seconds));

        /// <summary>Starts the count once the operator is in the room.</summary>
        public static bool StartWhenInRoom(Component desk, Character who)
            => Do(desk, who, d => d.SendSchedule(who, -1));

        public static bool CallOff(Component desk, Character who)
            => Do(desk, who, d => d.SendSchedule(who, 0));

        /// <summary>The operator's announcement.</summary>
        public static bool Announce(Component desk, Character who, string text)
            => !string.IsNullOrWhiteSpace(text) && Do(desk, who, d => d.SendAnnounce(who, text));

        /// <summary>Sets the rules. Operator only; never while a match runs.</summary>
        public static bool SetRules(Component desk, Character who, int death, int minutes, int rounds, int sides)
        {
            var d = As(desk);
            // Permission is checked here, unlike Do, because the rules go out directly.
            if (d == null || who == null || !d.MayOperate(Desk.OperatorId(who)) || d.Running) return false;
            var r = new MatchRules
            {
                Death = (DeathRule)Mathf.Clamp(death, 0, 2),
                TimeIndex = Math.Max(0, Array.IndexOf(MatchRules.TimeLimits, minutes)),
                RoundsIndex = Math.Max(0, Array.IndexOf(MatchRules.RoundChoices, rounds)),
                Mode = (ModeChoice)Mathf.Clamp(sides, 0, 2)
            };
            d.SendRules(r);
            return true;
        }

        /// <summary>
        /// Accepts the desk or any component on the same object.
        /// </summary>
        private static Desk As(Component c) => c as Desk ?? (c == null ? null : c.GetComponent<Desk>());

        private static bool Do(Component desk, Character who, Action<Desk> act)
        {
            var d = As(desk);
            // Returns true once the request is issued, not once it takes effect.
            if (d == null || !d.Valid || who == null) return false;
            act(d);
            return true;
        }
    }
}
