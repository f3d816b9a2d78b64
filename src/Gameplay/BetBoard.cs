/*
 * Betting boards attach to the nearest desk, shown as hover text and interaction for that desk's
 * betting. The board itself holds no betting state; it reads everything (open bets, pot, stakes,
 * owed winnings and the stored payout note) from the desk. Use opens the bet panel only while the
 * desk's bets are open. A board is registered in All once it has a network object, so Serves can
 * tell whether a desk has at least one board.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BattleArena.Core;
using BattleArena.UI;
using UnityEngine;

namespace BattleArena.Gameplay
{
    /// <summary>
    /// A betting board serving the nearest desk: shows the book while bets are open, the
    /// last payout afterwards, and opens the bet panel on use.
    /// </summary>
    public class BetBoard : MonoBehaviour, Hoverable, Interactable
    {
        public static readonly List<BetBoard> All = new List<BetBoard>();
        ZNetView _nview;
        public bool Valid { get { return _nview != null && _nview.IsValid(); } }

        /// <summary>
        /// Same lookup cache as the banner: the first read resolves at once, then every 2 seconds
        /// or when the desk becomes invalid.
        /// </summary>
        private float _deskAt = -9f;
        Desk _desk;
        public Desk Desk
        {
            get
            {
                if (Time.time - _deskAt > 2f || (_desk != null && !_desk.Valid))
                {
                    _deskAt = Time.time;
                    _desk = Desk.Nearest(transform.position);
                }
                return _desk;
            }
        }
        /// <summary>
        /// True when at least one valid board has this desk as its nearest desk.
        /// </summary>
        public static bool Serves(Desk d) { return All.Any(delegate(BetBoard b) { return b != null && b.Valid && b.Desk == d; }); }

        void Awake()
        {
            _nview = GetComponent<ZNetView>();
            if (_nview == null || _nview.GetZDO() == null) return;
            All.Add(this);
        }
        void OnDestroy() { All.Remove(this); }

        public string GetHoverName() { return Lang.T("ba_betboard"); }
        public float GetHoverOffset() { return 0f; }

        /// <summary>Hover text: betting state, pool total, the open odds line, and this player's stake and winnings owed.</summary>
        public string GetHoverText()
        {
            if (!Valid) return "";
            Desk d = Desk;
            StringBuilder sb = new StringBuilder(Lang.T("ba_betboard"));

            if (d == null)
            {
                sb.Append("\n<color=#e08060>").Append(Lang.T("ba_gate_nodesk", Cfg.LinkRange.Value.ToString("0"))).Append("</color>");
                return sb.ToString();
            }
            if (!Cfg.Betting.Value) { sb.Append("\n").Append(Lang.T("ba_bet_off")); return sb.ToString(); }

            Player me = Player.m_localPlayer;
            // The seconds left are rounded up, so 0.2 seconds shows as 1 until betting closes.
            if (d.BetsOpen)
            {
                sb.Append("\n").Append(Lang.T("ba_bet_open", Mathf.CeilToInt(d.BetSecondsLeft), d.Pot));
                sb.Append("\n<size=85%>").Append(OddsLine(d)).Append("</size>");
                if (me != null)
                {
                    int side;
                    int mine = d.StakeOf(me.GetPlayerID(), out side);
                    if (mine > 0) sb.Append("\n").Append(Lang.T("ba_bet_yours", mine, d.ColoredSide(side)));
                }
                sb.Append("\n[<color=yellow><b>$KEY_Use</b></color>] ").Append(Lang.T("ba_key_bet"));
            }
            else
            {
                sb.Append("\n").Append(Lang.T(d.Phase == Phase.Fight ? "ba_bet_running" : "ba_bet_wait"));
                // Stakes stay visible during the fight only if something was staked.
                if (d.Phase == Phase.Fight && d.Pot > 0) sb.Append("\n<size=85%>").Append(OddsLine(d)).Append("</size>");
                string note = LastPayout(d);
                if (note.Length > 0) sb.Append("\n<size=85%>").Append(note).Append("</size>");
            }
            if (me != null)
            {
                // Winnings owed are shown in every betting state, even while a new round's bets
                // are open.
                int owed = d.OwedTo(me.GetPlayerID());
                if (owed > 0) sb.Append("\n<color=#f0c060>").Append(Lang.T("ba_bet_owed", owed)).Append("</color>");
            }
            return Localization.instance.Localize(sb.ToString());
        }

        /// <summary>Each side with the total staked on it; unbacked sides are left out when there are more than six.</summary>
        public static string OddsLine(Desk d)
        {
            List<string> bits = new List<string>();
            // Sides come from the roster, without duplicates and in ascending order, so a side
            // with no fighters never shows.
            foreach (int side in d.Roster.Select(delegate(RosterEntry e) { return e.Side; }).Distinct().OrderBy(delegate(int s) { return s; }))
            {
                int on = d.StakeOn(side);
                // With six or fewer sides, every side is listed, even at 0. With eight sides and
                // stakes on two, only those two are listed.
                if (on <= 0 && d.Roster.Select(delegate(RosterEntry e) { return e.Side; }).Distinct().Count() > 6) continue;
                bits.Add(string.Format("{0} {1}", d.ColoredSide(side), on));
            }
            return string.Join("  ·  ", bits.ToArray());
        }

        /// <summary>The last payout note, stored as "total|house|winners|winner"; a negative winner means stakes came back.</summary>
        public static string LastPayout(Desk d)
        {
            string[] bits = d.Zdo.GetString(Keys.BetNote, "").Split('|');
            int total;
            // A missing or unreadable note, or a total of zero or less, gives an empty string, and
            // the hover text then leaves out the line.
            if (bits.Length < 4 || !int.TryParse(bits[0], out total) || total <= 0) return "";
            int house, winners, winner;
            // Unparsable fields read as 0, so a bad winners field shows as lost.
            int.TryParse(bits[1], out house);
            int.TryParse(bits[2], out winners);
            int.TryParse(bits[3], out winner);
            // A negative winner field means stakes were returned; no winners means nobody won.
            if (winner < 0) return Lang.T("ba_bet_note_back", total);
            if (winners == 0) return Lang.T("ba_bet_note_lost", total);
            // The note shows the total, the house share and the winner count; the winner field is
            // only checked for being negative.
            return Lang.T("ba_bet_note", total, house, winners);
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || !(user is Player) || !Valid) return false;
            Desk d = Desk;
            // With no desk in range, the use still counts as handled, so no other interaction
            // runs.
            if (d == null) return true;
            if (!d.BetsOpen) { user.Message(MessageHud.MessageType.Center, Lang.T(d.Phase == Phase.Fight ? "ba_bet_running" : "ba_bet_wait")); return true; }
            BetPanel.Open(d);
            return true;
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    }
}
