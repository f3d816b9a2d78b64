/*
 * Drives a single on-screen control panel for an arena desk, built on Jotunn's GUIManager. The
 * root object, its DeskPanel component, the current desk and the input-block flag are static, so
 * every desk shares one panel. Open builds the panel the first time, binds a desk, blocks game
 * input and refreshes. Each button asks the desk to send a change and then moves `_refreshAt`
 * forward, so the view waits for the desk's sync. LateUpdate closes the panel when the player
 * dies, walks away or dismisses it, and otherwise redraws it from the desk's state on a timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BattleArena.Core;
using BattleArena.Gameplay;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace BattleArena.UI
{
    /// <summary>The arena desk's controls, bolted to a woodpanel that lives in the
    /// HUD layer. One panel per client at most; opening it grabs the game's input so
    /// where you point is not where you strike.</summary>
    public class DeskPanel : MonoBehaviour
    {
        /// <summary>
        /// Size of the wood panel in UI units; every position in Fill is an offset from its top
        /// centre.
        /// </summary>
        private const float Width = 560f, Height = 870f;
        private static GameObject _root;
        private static DeskPanel _panel;
        private static Desk _desk;
        /// <summary>
        /// Frame on which Open ran; LateUpdate ignores dismiss keys until a later frame, so the
        /// press that opened the panel does not close it.
        /// </summary>
        private static int _openedFrame;
        /// <summary>
        /// True while this panel holds GUIManager's input block; Open, Close and OnDestroy check it
        /// so block and unblock calls stay paired.
        /// </summary>
        private static bool _blocking;

        private Text _title, _status, _sides, _field, _moderator;
        private Button _lever, _gates, _watch, _moderate, _say, _whenIn, _cancel;
        private InputField _text;
        /// <summary>
        /// Time at which LateUpdate next calls Refresh; setting it to 0 forces a redraw on the next
        /// frame.
        /// </summary>
        private float _refreshAt;
        /// <summary>
        /// Each rule button paired with a test that says whether its option is the desk's current
        /// one; Refresh uses it to highlight the selection.
        /// </summary>
        private readonly List<(Button b, Func<MatchRules, bool> on)> _choices = new List<(Button, Func<MatchRules, bool>)>();
        private readonly List<Button> _startButtons = new List<Button>();
        private readonly List<Button> _quick = new List<Button>();
        /// <summary>
        /// Delays in seconds for the start buttons; labels show whole minutes, so 60 reads as 1 and
        /// 600 as 10.
        /// </summary>
        private static readonly int[] Timers = { 60, 120, 300, 600 };
        private static readonly string[] QuickTokens = { "ba_quick_ready", "ba_quick_quiet", "ba_quick_last" };

        public static bool IsOpen => _root != null && _root.activeSelf;
        /// <summary>
        /// The d != null check keeps a null desk from matching when no desk is bound.
        /// </summary>
        public static bool IsOpenFor(Desk d) => IsOpen && _desk == d && d != null;

        public static void Open(Desk d)
        {
            // Gives up while another game window has focus or no GUI layer exists, for example on
            // a headless server.
            if (d == null || !d.Valid || GUIManager.IsHeadless() || GUIManager.CustomGUIFront == null) return;
            if (InventoryGui.IsVisible() || Menu.IsVisible() || TextInput.IsVisible() || Minimap.IsOpen()) return;
            if (_root == null) Build();
            if (_root == null) return;
            _desk = d;
            _openedFrame = Time.frameCount;
            _root.SetActive(true);
            // Reopening for another desk while already open does not block input a second time.
            if (!_blocking) { GUIManager.BlockInput(true); _blocking = true; }
            _panel.Refresh();
        }

        public static void Close()
        {
            // Hides the panel rather than destroying it, so the next Open reuses it; calling Close
            // when already closed is harmless.
            if (_root != null) _root.SetActive(false);
            _desk = null;
            if (_blocking) { GUIManager.BlockInput(false); _blocking = false; }
        }

        // ---- construction ----

        private static Text Label(Transform parent, string text, Vector2 pos, int size, Color color, float w = 500f, float h = 30f, TextAnchor align = TextAnchor.MiddleLeft)
        {
            // Top-centre anchors make pos an offset from the panel's top edge, so more negative y
            // goes further down.
            var t = GUIManager.Instance.CreateText(text, parent, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                pos, GUIManager.Instance.AveriaSerifBold, size, color, true, Color.black, w, h, false).GetComponent<Text>();
            t.alignment = align;
            // Labels ignore raycasts so they never take clicks meant for buttons beneath them.
            t.raycastTarget = false;
            t.supportRichText = true;
            return t;
        }

        private static Button MakeButton(Transform parent, string text, Vector2 pos, float w, float h, UnityEngine.Events.UnityAction onClick)
        {
            var b = GUIManager.Instance.CreateButton(text, parent, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), pos, w, h).GetComponent<Button>();
            b.onClick.AddListener(onClick);
            return b;
        }

        private static void Build()
        {
            var root = GUIManager.Instance.CreateWoodpanel(GUIManager.CustomGUIFront.transform,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Width, Height, false);
            root.name = "BA_DeskPanel";
            _panel = root.AddComponent<DeskPanel>();
            _panel.Fill(root.transform);
            // Starts hidden; only Open shows it.
            root.SetActive(false);
            _root = root;
        }

        private void Row(Transform t, string heading, float y, string[] labels, float w,
            Func<int, MatchRules, MatchRules> set, Func<int, MatchRules, bool> on)
        {
            Label(t, Lang.T(heading), new Vector2(0, y), 18, GUIManager.Instance.ValheimBeige);
            // Width of the whole row, with 6 units between buttons. With three 160-wide buttons:
            // total = 3*166-6 = 492, so centres fall at -166, 0 and 166.
            var total = labels.Length * (w + 6) - 6;
            for (var i = 0; i < labels.Length; i++)
            {
                // Copies the loop index so each lambda keeps its own value; all closures would
                // otherwise share the single loop variable.
                var idx = i;
                var b = MakeButton(t, labels[i], new Vector2(-total / 2 + w / 2 + i * (w + 6), y - 34), w, 30,
                    () => Change(r => set(idx, r)));
                _choices.Add((b, r => on(idx, r)));
            }
        }

        private void Fill(Transform t)
        {
            var orange = GUIManager.Instance.ValheimOrange;
            _title = Label(t, Lang.T("ba_desk"), new Vector2(0, -32), 26, orange, 500, 36, TextAnchor.MiddleCenter);
            _status = Label(t, "", new Vector2(0, -66), 16, Color.white, 510, 26, TextAnchor.MiddleCenter);

            Row(t, "ba_ui_mode", -96, new[] { Lang.T("ba_choice_auto"), Lang.T("ba_choice_rooms"), Lang.T("ba_choice_alone") }, 160,
                (i, r) => { r.Mode = (ModeChoice)i; return r; }, (i, r) => (int)r.Mode == i);
            Row(t, "ba_ui_death", -170, new[] { Lang.T("ba_death_spare"), Lang.T("ba_death_beastsdie"), Lang.T("ba_death_alldie") }, 160,
                (i, r) => { r.Death = (DeathRule)i; return r; }, (i, r) => (int)r.Death == i);
            // A limit of 0 gets the "no limit" label instead of a minute count.
            Row(t, "ba_ui_time", -244, MatchRules.TimeLimits.Select(m => m == 0 ? Lang.T("ba_time_none") : Lang.T("ba_time_min", m)).ToArray(), 76,
                (i, r) => { r.TimeIndex = i; return r; }, (i, r) => r.TimeIndex == i);
            Row(t, "ba_ui_rounds", -318, MatchRules.RoundChoices.Select(n => n == 1 ? Lang.T("ba_rounds_one") : Lang.T("ba_rounds_bestof", n)).ToArray(), 120,
                (i, r) => { r.RoundsIndex = i; return r; }, (i, r) => r.RoundsIndex == i);

            Label(t, Lang.T("ba_ui_field"), new Vector2(0, -392), 18, GUIManager.Instance.ValheimBeige);
            MakeButton(t, "–", new Vector2(-120, -426), 44, 30, () => StepField(-2f));
            _field = Label(t, "", new Vector2(0, -426), 18, Color.white, 180, 30, TextAnchor.MiddleCenter);
            MakeButton(t, "+", new Vector2(120, -426), 44, 30, () => StepField(2f));
            // Radius 0 hands the field size back to the desk's automatic choice.
            MakeButton(t, Lang.T("ba_ui_field_auto"), new Vector2(210, -426), 90, 30, () => { if (DeskOk) _desk.SendFieldRadius(0); _refreshAt = 0; });

            _sides = Label(t, "", new Vector2(0, -478), 15, Color.white, 510, 52, TextAnchor.MiddleCenter);
            Label(t, Lang.T("ba_ui_start"), new Vector2(0, -526), 18, GUIManager.Instance.ValheimBeige);
            _startButtons.Add(MakeButton(t, Lang.T("ba_ui_now"), new Vector2(-204, -560), 96, 30, PullLever));
            for (var i = 0; i < Timers.Length; i++)
            {
                var s = Timers[i];
                // Timer buttons sit at -102, 0, 102 and 204, following the "now" button at -204 in
                // one row.
                _startButtons.Add(MakeButton(t, Lang.T("ba_ui_in", s / 60), new Vector2(-102 + i * 102, -560), 96, 30,
                    () => Schedule(s)));
            }
            // -1 means start once everyone is in; 0 cancels a pending start.
            _whenIn = MakeButton(t, Lang.T("ba_ui_whenin"), new Vector2(-80, -596), 330, 30, () => Schedule(-1));
            _cancel = MakeButton(t, Lang.T("ba_ui_cancel"), new Vector2(170, -596), 150, 30, () => Schedule(0));

            Label(t, Lang.T("ba_ui_moderation"), new Vector2(0, -640), 18, GUIManager.Instance.ValheimBeige);
            _moderator = Label(t, "", new Vector2(-70, -674), 16, Color.white, 360, 30);
            _moderate = MakeButton(t, "", new Vector2(180, -674), 160, 30, Moderate);
            var field = GUIManager.Instance.CreateInputField(t, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(-75, -714), InputField.ContentType.Standard, Lang.T("ba_ui_text"), 16, 360, 32);
            _text = field.GetComponent<InputField>();
            _text.characterLimit = 160;
            _say = MakeButton(t, Lang.T("ba_ui_announce"), new Vector2(190, -714), 130, 32, () => Say(_text.text, true));
            for (var i = 0; i < QuickTokens.Length; i++)
            {
                var token = QuickTokens[i];
                // The token is copied per iteration; the quick message is translated again when
                // clicked.
                _quick.Add(MakeButton(t, Lang.T(token), new Vector2(-172 + i * 172, -752), 166, 30, () => Say(Lang.T(token), false)));
            }

            _lever = MakeButton(t, "", new Vector2(-170, -820), 180, 36, PullLever);
            _gates = MakeButton(t, "", new Vector2(10, -820), 160, 36, ToggleGates);
            _watch = MakeButton(t, Lang.T("ba_ui_spectate"), new Vector2(150, -820), 100, 36, Watch);
            MakeButton(t, Lang.T("ba_ui_close"), new Vector2(240, -820), 70, 36, Close);
        }

        // ---- state read from the desk (which is re-synced on every change) ----

        private static bool DeskOk => _desk != null && _desk.Valid;

        /// <summary>
        /// Builds new rules from the desk's current ones, then sends them. Refused with an
        /// on-screen message while a match runs, or silently when area access fails.
        /// </summary>
        private void Change(Func<MatchRules, MatchRules> f)
        {
            if (!DeskOk) return;
            if (_desk.Running) { Player.m_localPlayer?.Message(MessageHud.MessageType.Center, Lang.T("ba_msg_running")); return; }
            if (!PrivateArea.CheckAccess(_desk.transform.position, 0f, true)) return;
            _desk.SendRules(f(_desk.Rules));
            _refreshAt = Time.time + 0.15f;                   // the view catches up on the next sync
        }

        private void StepField(float d)
        {
            if (!DeskOk || !PrivateArea.CheckAccess(_desk.transform.position, 0f, true)) return;
            // With no manual radius, steps from the rounded automatic one: an automatic 13.4
            // becomes 13, and "+" sends 15. The clamp keeps results within 6 to 80.
            var current = _desk.FieldRadiusSet > 0 ? _desk.FieldRadiusSet : Mathf.Round(_desk.FieldRadius);
            _desk.SendFieldRadius(Mathf.Clamp(current + d, 6f, 80f));
            _refreshAt = Time.time + 0.15f;
        }

        /// <summary>
        /// Closes the panel after the desk handles the lever pull.
        /// </summary>
        private void PullLever()
        {
            if (!DeskOk || Player.m_localPlayer == null || !PrivateArea.CheckAccess(_desk.transform.position, 0f, true)) return;
            _desk.PullLever(Player.m_localPlayer);
            Close();
        }

        /// <summary>
        /// 0 when there is no local player; moderator checks add Me != 0L so an unset moderator id
        /// of 0 never counts as ours.
        /// </summary>
        private static long Me => Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        private static bool MayOperate => DeskOk && _desk.MayOperate(Me) && PrivateArea.CheckAccess(_desk.transform.position, 0f, false);

        /// <summary>
        /// Positive seconds delay the start, -1 waits for entrants and 0 cancels; all require
        /// MayOperate.
        /// </summary>
        private void Schedule(int seconds)
        {
            if (!DeskOk || Player.m_localPlayer == null || !MayOperate) return;
            _desk.SendSchedule(Player.m_localPlayer, seconds);
            _refreshAt = Time.time + 0.2f;
            if (seconds < 0) Close();                         // "when everyone is in" hands the countdown to the desk
        }

        private void Moderate()
        {
            if (!DeskOk || Player.m_localPlayer == null) return;
            // Toggles moderation: releases it if we hold it, otherwise asks to take it.
            var mine = _desk.ModeratorId == Me && Me != 0L;
            _desk.SendModerate(Player.m_localPlayer, !mine);
            _refreshAt = Time.time + 0.2f;
        }

        private void Say(string text, bool clear)
        {
            // Blank or whitespace-only text is dropped without sending.
            if (!DeskOk || Player.m_localPlayer == null || !MayOperate || string.IsNullOrWhiteSpace(text)) return;
            _desk.SendAnnounce(Player.m_localPlayer, text);
            // Only the typed-message path clears the field; quick messages leave any draft alone.
            if (clear) _text.text = "";
        }

        private void Watch()
        {
            if (!DeskOk || _desk.Phase == Phase.Idle) return;
            // Keeps the desk in a local first, because Close clears `_desk`.
            var d = _desk; Close();
            Spectator.Start(d, ViewMode.Overview);
        }

        private void ToggleGates()
        {
            if (!DeskOk || !PrivateArea.CheckAccess(_desk.transform.position, 0f, true)) return;
            // Sends the opposite of the current hand-set gate state.
            _desk.SendGates(!_desk.GatesOpenByHand);
            _refreshAt = Time.time + 0.15f;
        }

        // ---- per-frame: keep it honest, close when its desk goes away ----

        private void LateUpdate()
        {
            if (!IsOpen) return;
            var p = Player.m_localPlayer;
            // Closes when the player is missing or dead, the desk is gone, or the player is over
            // 10 units away.
            if (p == null || p.IsDead() || !DeskOk || Vector3.Distance(p.transform.position, _desk.transform.position) > 10f)
            {
                Close();
                return;
            }
            // While the text field has focus, Enter sends its text and dismiss keys are ignored,
            // so typing cannot close the panel.
            if (_text != null && _text.isFocused)
            {
                if (ZInput.GetKeyDown(KeyCode.Return, true) || ZInput.GetKeyDown(KeyCode.KeypadEnter, true)) Say(_text.text, true);
                return;
            }
            // The key or button that opened the panel on frame N may still read as down, so
            // dismissing only counts two frames later.
            if (Time.frameCount > _openedFrame + 1 &&
                (ZInput.GetKeyDown(KeyCode.Escape, true) || ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyButtonB"))) Close();
            else if (Time.time >= _refreshAt) Refresh();
        }

        private void OnDestroy()
        {
            // Only the live panel resets the statics, releasing the input block so the game is not
            // left locked.
            if (_panel == this)
            {
                if (_blocking) { GUIManager.BlockInput(false); _blocking = false; }
                _root = null; _panel = null; _desk = null;
            }
        }

        private void Refresh()
        {
            // Reschedules first, so even with an invalid desk the next try waits a quarter second.
            _refreshAt = Time.time + 0.25f;
            if (!DeskOk) return;
            var rules = _desk.Rules;
            _status.text = _desk.StatusLine();
            foreach (var (b, on) in _choices)
            {
                var label = b.GetComponentInChildren<Text>();
                var chosen = on(rules);
                label.color = chosen ? GUIManager.Instance.ValheimOrange : Color.white;
                label.fontStyle = chosen ? FontStyle.Bold : FontStyle.Normal;
                // Rule options stay visible but cannot be pressed while a match runs.
                b.interactable = !_desk.Running;
            }
            _field.text = _desk.FieldRadiusSet > 0
                ? Lang.T("ba_ui_field_m", _desk.FieldRadiusSet.ToString("0"))
                : Lang.T("ba_ui_field_autom", _desk.FieldRadius.ToString("0"));
            _sides.text = SidesText();
            _lever.GetComponentInChildren<Text>().text = Lang.T(_desk.Running ? "ba_ui_abort" : "ba_ui_lever");
            _gates.GetComponentInChildren<Text>().text = Lang.T(_desk.GatesOpenByHand ? "ba_ui_gates_shut" : "ba_ui_gates_open");
            _gates.interactable = _desk.Phase == Phase.Idle;

            var operate = _desk.MayOperate(Me);
            var idle = _desk.Phase == Phase.Idle;
            foreach (var b in _startButtons) b.interactable = operate && idle;
            _whenIn.interactable = operate && idle;
            // Cancel is usable only when a start time is set or the desk is waiting on someone.
            _cancel.interactable = operate && (_desk.StartAt != 0 || _desk.WaitingFor.Length > 0);
            _say.interactable = operate;
            foreach (var b in _quick) b.interactable = operate;
            _lever.interactable = operate;

            var mine = _desk.ModeratorId == Me && Me != 0L;
            _moderator.text = _desk.ModeratorId == 0 || !_desk.ModeratorPresent
                ? Lang.T("ba_ui_nomoderator")
                : Lang.T("ba_ui_moderator", _desk.ModeratorName);
            _moderate.GetComponentInChildren<Text>().text = Lang.T(mine ? "ba_ui_release" : "ba_ui_take");
            // A moderator can always release, even without operating rights.
            _moderate.interactable = mine || operate;
            _watch.interactable = _desk.Phase != Phase.Idle;
        }

        /// <summary>What the desk already knows, without anyone going up to look.</summary>
        private static string SidesText()
        {
            // During a match the desk supplies the line itself, told whether the fight phase is
            // on.
            if (_desk.Phase != Phase.Idle) return _desk.SidesLine(_desk.Phase == Phase.Fight);
            var banners = _desk.Banners.ToList();
            if (banners.Count == 0) return Lang.T("ba_status_nobanner");
            var line = _desk.LineUpNow();
            var parts = new List<string>();
            // Team banners are grouped by colour and listed in colour order with each colour's
            // entrant count; two red banners and one blue give one red entry and one blue entry.
            foreach (var g in banners.Where(b => !b.Lone).GroupBy(b => b.Color).OrderBy(g => g.Key))
            {
                var n = line.Entrants.Count(e => !e.Alone && e.Color == g.Key);
                parts.Add($"<color={Desk.Hex(g.Key)}>{Lang.T("ba_color_" + Desk.ColorKeys[g.Key])}</color> {n}");
            }
            // Lone banners are counted as chambers and shown beside the number of entrants
            // standing alone.
            var chambers = banners.Count(b => b.Lone);
            if (chambers > 0) parts.Add(Lang.T("ba_ui_chambers", line.Entrants.Count(e => e.Alone), chambers));
            var mode = line.Mode == Mode.None ? Lang.T("ba_ui_nofight") : _desk.ModeName(line.Mode);
            // Adds a tinted warning with the crowded count when the line-up reports crowding.
            if (line.Crowded.Count > 0) mode += "  ·  <color=#e08060>" + Lang.T("ba_status_crowded", line.Crowded.Count) + "</color>";
            // Sides share one line separated by dots; the mode goes on the second line.
            return string.Join("  ·  ", parts) + "\n" + mode;
        }
    }
}
