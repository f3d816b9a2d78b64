/*
 * Hover text for a board that lists the match history of the nearest desk. Each newline-separated
 * entry in that desk's History string becomes one localized, smaller line. When no desk is near,
 * the text shows a hint with the link range.
 */
using System.Text;
using BattleArena.Core;
using UnityEngine;

namespace BattleArena.Gameplay
{
    /// <summary>A standing of wins, looked up from whichever desk is near.</summary>
    public class RollOfHonour : MonoBehaviour, Hoverable
    {
        private ZNetView _nview;

        private void Awake() { _nview = GetComponent<ZNetView>(); }

        public string GetHoverName()
        {
            return Lang.T("ba_board");
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public string GetHoverText()
        {
            // Shows nothing until the network view is valid.
            if (_nview == null || !_nview.IsValid()) return "";
            StringBuilder sb = new StringBuilder(Lang.T("ba_board"));
            Desk desk = Desk.Nearest(transform.position);
            if (desk == null)
                return sb.Append("\n<color=#e08060>").Append(Lang.T("ba_gate_nodesk", Cfg.LinkRange.Value.ToString("0"))).Append("</color>").ToString();
            // Blank lines are dropped, and if no entries remain the empty-board text is shown.
            string[] lines = desk.Zdo.GetString(Keys.History).Split(new[] { '\n' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length == 0) return sb.Append("\n").Append(Lang.T("ba_board_empty")).ToString();
            foreach (string l in lines)
                sb.Append("\n<size=85%>").Append(Line(desk, l)).Append("</size>");
            return sb.ToString();
        }

        public static string Line(Desk d, string entry)
        {
            // Entries are pipe-separated. Fields 0 and 3 go straight into the line, field 1 is the
            // result and field 2 the mode number. An entry with fewer than four fields is shown
            // raw.
            string[] f = entry.Split('|');
            if (f.Length < 4) return entry;
            string what = f[1];
            string res;
            if (what == Outcome.Draw.ToString()) res = Lang.T("ba_board_draw");
            else if (what == Desk.Aborted.ToString()) res = Lang.T("ba_board_aborted");
            else if (what.StartsWith("c:") && int.TryParse(what.Substring(2), out int c) && c >= 0 && c < Sides.Colors)
                res = Lang.T("ba_result_win", "<color=" + Desk.Hex(c) + ">" + Lang.T("ba_color_" + Desk.ColorKeys[c]) + "</color>");
            else res = Lang.T("ba_result_win", what);
            // A non-numeric mode parses as 0.
            int.TryParse(f[2], out int mode);
            return Lang.T("ba_board_line", f[0], res, d.ModeName((Mode)mode), f[3]);
        }
    }
}
