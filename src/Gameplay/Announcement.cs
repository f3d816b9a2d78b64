using System.Collections.Generic;
using UnityEngine;

namespace BattleArena.Gameplay
{
    // Announcements and who-stands-where queries.

    // ---- messages ----------------------------------------------------------

    // Announcements are sent as a routed event to everyone; each client shows them when it is
    // near the arena or spectating. A message is either a localisation key with two arguments,
    // or free text under a speaker's name.
    public static class Announcement
    {
        /// <summary>
        /// Every client registers and sends under this name, so it must match across installs.
        /// </summary>
        public const string Rpc = "BA_Announce";

        /// <summary>Last message shown on this client.</summary>
        public static string Last;

        public static void Register()
        {
            // Does nothing before the routed RPC system exists, so it must be called again once it
            // does.
            ZRoutedRpc.instance?.Register<Vector3, string, string, string, string>(Rpc, RPC_Announce);
        }

        /// <summary>
        /// A localisation key, with up to two arguments.
        /// </summary>
        public static void Send(Desk d, string token, string a, string b)
        {
            if (d == null || ZRoutedRpc.instance == null) return;
            // Target 0 sends to everyone; each receiver decides from the field centre whether to
            // show it. The last argument stays empty to mark a keyed message.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, d.FieldCenter, token, a ?? "", b ?? "", "");
        }

        /// <summary>
        /// Free text, shown under the name of <paramref name="speaker"/>.
        /// </summary>
        public static void SendText(Desk d, string speaker, string text)
        {
            if (d == null || ZRoutedRpc.instance == null) return;
            // An empty token marks free text; the speaker is carried in the first argument slot.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, d.FieldCenter, "", speaker ?? "", "", text ?? "");
        }

        static void RPC_Announce(long sender, Vector3 at, string token, string a, string b, string text)
        {
            Player local = Player.m_localPlayer;
            if (MessageHud.instance == null) return;
            // Only players within 90 units horizontally of the field centre see it, height
            // ignored; spectators see it from anywhere.
            bool near = local != null && Utils.DistanceXZ(local.transform.position, at) < 90f;
            if (!near && !UI.Spectator.Active) return;

            string shown;
            // A non-empty token means a localised message; otherwise the speaker heading is
            // followed by the free text.
            if (token.Length > 0) shown = Lang.T(token, a, b);
            else
                shown = "<color=#f0c060>" + Lang.T("ba_ann_speaker", a) + "</color>\n" + text;
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, shown);
            Visual.Sfx.Tick(at);
            Last = shown;
        }
    }

    // ---- queries -------------------------------------------------------------

    /// <summary>Where a character stands with respect to an arena.</summary>
    public struct Status
    {
        public Standing What;
        public Desk Desk;
        public Core.RosterEntry Entry;
        /// <summary>
        /// Entry is a struct, so a Free status reports the default side rather than failing.
        /// </summary>
        public int Side { get { return Entry.Side; } }
        public static readonly Status Free = new Status { What = Standing.Free };
    }

    public static class Arena
    {
        struct Cached
        {
            public int Frame;
            public int Revision;
            public Status Status;
        }

        /// <summary>
        /// The standing of this character, cached per frame and desk revision.
        /// </summary>
        public static Status Of(Character c)
        {
            // With no desks and no banners nobody can be in an arena, so the cache is skipped.
            if (c == null || (Desk.All.Count == 0 && Banner.All.Count == 0)) return Status.Free;

            int frame = Time.frameCount;
            Cached hit;
            // A hit is reused only within one frame and one desk revision; any roster or phase
            // change bumps the revision and forces a recompute.
            if (Cache.TryGetValue(c, out hit) && hit.Frame == frame && hit.Revision == Desk.Revision)
                return hit.Status;

            Status s = Compute(c);
            Cache[c] = new Cached { Frame = frame, Revision = Desk.Revision, Status = s };
            // Roughly every 600 frames, entries unused for 600 frames and destroyed characters are
            // dropped, so the cache does not grow without bound.
            if (frame - _cleanFrame > 600)
            {
                _cleanFrame = frame;
                List<Character> dead = new List<Character>();
                foreach (KeyValuePair<Character, Cached> kv in Cache)
                    if (kv.Key == null || frame - kv.Value.Frame > 600) dead.Add(kv.Key);
                foreach (Character k in dead) Cache.Remove(k);
            }
            return s;
        }

        static int _cleanFrame;

        static Status Compute(Character c)
        {
            ZNetView n = c.m_nview;
            // Dead or unnetworked characters are always Free, so the dead are never shielded.
            if (n == null || !n.IsValid() || c.IsDead()) return Status.Free;
            ZDOID id = n.GetZDO().m_uid;
            Vector3 p = c.transform.position;

            foreach (Desk d in Desk.All)
            {
                if (d == null || !d.Valid) continue;
                Core.RosterEntry e;
                if (!d.TryEntry(id, out e)) continue;

                // During the countdown listed fighters are calm and cannot be hurt yet.
                if (d.Phase == Core.Phase.Countdown) return new Status { What = Standing.Calm, Desk = d, Entry = e };

                if (d.Phase == Core.Phase.Fight)
                {
                    // A down marker counts only when it equals this round's key, so a marker left
                    // from an earlier round is ignored.
                    bool down = n.GetZDO().GetInt(Keys.Down, 0) == d.RoundKey ||
                                d.IsOut(id);
                    return new Status { What = down ? Standing.Down : Standing.Fighting, Desk = d, Entry = e };
                }

                // the window after a finish, before they walk back into the crowd
                if (d.Phase == Core.Phase.Result && d.PhaseSeconds < Cfg.ResultSeconds.Value
                    && n.GetZDO().GetInt(Keys.Down, 0) == d.RoundKey)
                    return new Status { What = Standing.Down, Desk = d, Entry = e };

                // a listed fighter inside a room rests; a listed creature after the round is returning
                if (Banner.RoomAt(p) != null) return new Status { What = Standing.Calm, Desk = d, Entry = e };
                // Checked after the room test, so a creature back inside a room is calm, not
                // returning.
                if (!e.IsPlayer && d.Phase == Core.Phase.Result)
                    return new Status { What = Standing.Returning, Desk = d, Entry = e };
            }

            // not on a roster: anyone inside a banner's room is calm
            Banner own = Banner.RoomAt(p);
            // Bystanders in a room carry that banner's nearest desk, which may be null.
            if (own != null) return new Status { What = Standing.Calm, Desk = own.Desk };
            return Status.Free;
        }

        static readonly Dictionary<Character, Cached> Cache = new Dictionary<Character, Cached>();

        /// <summary>Whether this roster entry is still up and not out of the round.</summary>
        public static bool IsStanding(Desk d, Core.RosterEntry e)
        {
            // The roster stores the ZDO id split into user and id parts, which are rebuilt here.
            ZDOID id = new ZDOID(e.User, e.Id);
            ZDO z = ZDOMan.instance?.GetZDO(id);
            if (z == null || d.IsOut(id) || z.GetInt(Keys.Down, 0) == d.RoundKey) return false;

            // When no instance is loaded, the stored health decides, defaulting to standing.
            ZNetView v = ZNetScene.instance.FindInstance(z);
            Character c = v != null ? v.GetComponent<Character>() : null;
            if (c != null) return !c.IsDead() && c.GetHealth() > 0f;
            return z.GetFloat(ZDOVars.s_health, 1f) > 0f;
        }

        /// <summary>Whether two standings are fighters of opposite sides in one round.</summary>
        public static bool Foes(Status a, Status b)
        {
            // Fighters on different desks are never foes, even when their side numbers differ.
            return a.What == Standing.Fighting && b.What == Standing.Fighting &&
                   a.Desk == b.Desk && a.Side != b.Side;
        }

        /// <summary>The nearest living opponent of a fighter, or null.</summary>
        public static Character NearestFoe(Character me)
        {
            Status mine = Arena.Of(me);
            if (mine.What != Standing.Fighting) return null;
            Character best = null; float bestD = float.MaxValue;
            Vector3 p = me.transform.position;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == me || c.IsDead()) continue;
                Status s = Arena.Of(c);
                if (!Foes(mine, s)) continue;
                // Squared distance is enough for comparing and avoids a square root.
                float d = (c.transform.position - p).sqrMagnitude;
                if (d < bestD) { bestD = d; best = c; }
            }
            return best;
        }

        /// <summary>
        /// Whether this hit is permitted in the arena.
        /// <c>true</c> forces it; <c>false</c> forbids it; <c>null</c> leaves it alone.
        /// </summary>
        public static bool? MayHurt(Character attacker, Character victim)
        {
            Status v = Arena.Of(victim);
            Status a = attacker != null ? Arena.Of(attacker) : Status.Free;

            // Down fighters, returning creatures and those at rest take no harm at all.
            if (v.What == Standing.Calm || v.What == Standing.Down || v.What == Standing.Returning) return false;
            // Self-inflicted and sourceless harm is forced only on fighters; other cases are left
            // to the game.
            if (attacker == null || attacker == victim)
                return v.What == Standing.Fighting ? true : (bool?)null;
            // Calm, down or returning attackers cannot hurt anyone.
            if (a.What == Standing.Calm || a.What == Standing.Down || a.What == Standing.Returning) return false;

            if (v.What == Standing.Fighting || a.What == Standing.Fighting)
            {
                if (Foes(a, v)) return true;

                // Two fighters of one side on the same desk — never.
                if (a.What == Standing.Fighting && v.What == Standing.Fighting && a.Desk == v.Desk)
                    return false;

                // Hits between a fighter and an outsider are blocked when spectators are protected.
                if (!Cfg.ProtectSpectators.Value) return null;
                // A fighter and a bystander, or fighters from different desks, fall here.
                return false;
            }
            return null;
        }
    }
}
