using BattleArena.UI;
using BattleArena.Visual;
using UnityEngine;
namespace BattleArena.Gameplay
{
    /// <summary>
    /// The fight's news, for those near the field or watching: "X falls to Y".
    /// </summary>
    public static class FightNews
    {
        public const string Rpc = "BA_News";

        public static string Last;

        public static void Register()
        {
            ZRoutedRpc.instance?.Register<Vector3, string, int, string, int, int>(Rpc, RPC_News);
        }

        /// <summary>
        /// The name a fighter answers to.
        /// </summary>
        /// <remarks>
        /// A Player answers for themselves, a tamed creature by the name it was given, and
        /// every other creature by its kind.
        /// </remarks>
        public static string NameOf(Character c)
        {
            if (c == null) return "";
            if (c is Player p) return p.GetPlayerName();
            var t = c.GetComponent<Tameable>();
            string theirs = t != null ? t.GetText() : "";
            return !string.IsNullOrEmpty(theirs) ? theirs : c.m_name;
        }

        /// <summary>
        /// Who put them down, and which side – the side being what colours the name.
        /// </summary>
        public static void Tell(Character victim, Desk d, Fall how)
        {
            if (victim == null || d == null || ZRoutedRpc.instance == null) return;
            // A count-out has no killer, even if someone landed the last hit.
            var killer = how == Fall.CountedOut ? null : victim.m_lastHit?.GetAttacker();
            int vSide = d.TryEntry(victim.GetZDOID(), out var v) ? v.Side : -1;
            int aSide = killer != null && d.TryEntry(killer.GetZDOID(), out var k) ? k.Side : -1;
            // With the killer cleared, the message reads as a plain fall rather than naming
            // someone off the roster.
            if (killer != null && aSide < 0) killer = null; // an attacker outside the roster goes unnamed

            // Sent to everyone, and each receiver decides by distance or spectating whether to
            // show it.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc,
                d.FieldCenter, NameOf(victim), vSide, NameOf(killer), aSide, (int)how);
        }

        /// <summary>
        /// Announce a fall for someone whose character is no longer there to ask, by the
        /// name they were entered under.
        /// </summary>
        public static void TellByName(Desk d, string victim, int side, Fall how)
        {
            // An empty attacker with side -1 goes through the "fell" or "died" wording,
            // uncoloured.
            ZRoutedRpc.instance?.InvokeRoutedRPC(0L, Rpc, d.FieldCenter, victim, side, "", -1, (int)how);
        }

        private static void RPC_News(long sender, Vector3 at, string victim, int vSide,
            string attacker, int aSide, int how)
        {
            var me = Player.m_localPlayer;
            if (MessageHud.instance == null || Cfg.FightMessages.Value == MessagePlace.Off) return;
            // Shown to players within 90 m of the field centre on the ground plane, or to anyone
            // spectating, wherever they are.
            if (!(me != null && Utils.DistanceXZ(me.transform.position, at) < 90f) && !Spectator.Active)
                return;

            string v = Coloured(victim, vSide);
            string text = how switch
            {
                (int)Fall.Killed when !string.IsNullOrEmpty(attacker) =>
                    Lang.T("ba_news_killed", Coloured(attacker, aSide), v),
                (int)Fall.Killed => Lang.T("ba_news_died", v),
                (int)Fall.OutCold => Lang.T("ba_news_outcold", v),
                (int)Fall.CountedOut => Lang.T("ba_news_countedout", v),
                _ => string.IsNullOrEmpty(attacker) ? Lang.T("ba_news_fell", v)
                                                    : Lang.T("ba_news_down", Coloured(attacker, aSide), v),
            };

            MessageHud.instance.ShowMessage(
                Cfg.FightMessages.Value == MessagePlace.TopLeft
                    ? MessageHud.MessageType.TopLeft : MessageHud.MessageType.Center,
                text);
            Last = text;
        }

        /// <summary>
        /// Coloured as that fighter's side is.
        /// </summary>
        private static string Coloured(string name, int side)
        {
            // Side -1 means no colour, and the name is localised in both cases.
            return side >= 0
                ? "<color=" + Desk.Hex(side) + ">" + Lang.L(name) + "</color>"
                : Lang.L(name);
        }
    }
}
