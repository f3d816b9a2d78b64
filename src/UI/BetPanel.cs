using System.Collections.Generic;
using System.Linq;
using BattleArena.Core;
using BattleArena.Gameplay;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace BattleArena.UI
{
    // The betting window, opened by `BetBoard`. A woodpanel, which is the idiom the base game uses for anything that
    // asks a question.
    //
    // It checks every frame that it is still valid, blocks game input while it is up (the same flag the vanilla UIs use),
    // and closes the moment betting closes. Nothing here decides anything: the desk accepts or refuses the bet.
    public class BetPanel : MonoBehaviour
    {
        private const float Width = 520f;
        private const float Height = 560f;
        /// <summary>
        /// There are twelve buttons built once; sides past twelve are never offered.
        /// </summary>
        private const int MaxSides = 12;   // the most side buttons the panel lays out

        private static GameObject _root;
        private static BetPanel _panel;
        private static Desk _desk;
        /// <summary>
        /// The frame on which the panel opened, so the key that opened it cannot close it at once.
        /// </summary>
        private static int _openedFrame;
        /// <summary>
        /// Tracks whether this panel owns the input block, so it is never released twice or left
        /// set.
        /// </summary>
        private static bool _blocking;

        private Text _status, _odds, _stakeText, _purse;
        private Button _place;
        private readonly List<Button> _sideButtons = new List<Button>();
        private readonly List<int> _sides = new List<int>();
        // The stake block under the side buttons, moved up when the match has fewer rows of sides.
        private RectTransform _lower;
        private int _rows = -1;
        private static readonly int[] Steps = { 10, 50, 100, 500 };

        private int _chosen = -1;
        private int _stake;
        private float _refreshAt;

        public static bool IsOpen { get { return _root != null && _root.activeSelf; } }

        public static void Open(Desk d)
        {
            if (d == null || !d.Valid || GUIManager.IsHeadless() || GUIManager.CustomGUIFront == null)
            {
                return;
            }
            // Never on top of the inventory, a menu, a sign or the map — this takes the mouse.
            if (InventoryGui.IsVisible() || Menu.IsVisible() || TextInput.IsVisible() || Minimap.IsOpen())
            {
                return;
            }
            if (_root == null)
            {
                Build();
            }
            // `Build` can still fail to make the root; in that case nothing is opened and input is
            // not blocked.
            if (_root == null)
            {
                return;
            }
            _desk = d;
            _openedFrame = Time.frameCount;
            _root.SetActive(true);
            if (!_blocking)
            {
                GUIManager.BlockInput(true);
                _blocking = true;
            }
            // Start from where they already are: the side they have staked, else the side they fight on.
            Player me = Player.m_localPlayer;
            int stakedSide;
            // The staked side wins; else the fighter's own side; else -1, meaning no side picked
            // yet.
            _panel._chosen = me != null && d.StakeOf(me.GetPlayerID(), out stakedSide) > 0 ? stakedSide : d.SideOf(me) ?? -1;
            // The stake always starts at zero on each opening.
            _panel._stake = 0;
            _panel.Refresh();
        }

        public static void Close()
        {
            if (_root != null)
            {
                _root.SetActive(false);
            }
            // Clearing the desk makes `DeskOk` false, so no later refresh or bet can reach a stale
            // desk.
            _desk = null;
            if (_blocking)
            {
                GUIManager.BlockInput(false);
                _blocking = false;
            }
        }

        // ------------------------------------------------------------------------------------------------------------

        private static Text Label(Transform parent, string text, Vector2 pos, int size, Color color, float w = 480f, float h = 30f,
            TextAnchor align = TextAnchor.MiddleCenter)
        {
            Text t = GUIManager.Instance.CreateText(text, parent, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), pos, GUIManager.Instance.AveriaSerifBold,
                size, color, true, Color.black, w, h, false).GetComponent<Text>();
            t.alignment = align;
            t.raycastTarget = false;
            t.supportRichText = true;
            return t;
        }

        // A Jotunn button, with rich text allowed on its caption.
        private static Button MakeButton(Transform parent, string text, Vector2 pos, float w, float h, UnityEngine.Events.UnityAction onClick)
        {
            Button b = GUIManager.Instance.CreateButton(text, parent, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), pos, w, h).GetComponent<Button>();
            b.onClick.AddListener(onClick);
            Text caption = b.GetComponentInChildren<Text>();
            if (caption != null)
            {
                caption.supportRichText = true;
            }
            return b;
        }

        private static void Build()
        {
            // `CreateWoodpanel`, the idiom every vanilla dialog uses, at a size declared once.
            GameObject go = GUIManager.Instance.CreateWoodpanel(GUIManager.CustomGUIFront.transform, new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f), Vector2.zero, Width, Height, false);
            go.name = "BA_BetPanel";
            _panel = go.AddComponent<BetPanel>();
            _panel.Fill(go.transform);
            go.SetActive(false);
            _root = go;
        }

        private void Fill(Transform t)
        {
            var orange = GUIManager.Instance.ValheimOrange;
            Label(t, Lang.T("ba_betboard"), new Vector2(0f, -32f), 26, orange, h: 36f);
            _status = Label(t, "", new Vector2(0f, -66f), 16, Color.white, h: 26f);
            _odds = Label(t, "", new Vector2(0f, -94f), 14, GUIManager.Instance.ValheimBeige, h: 24f);

            // Sides: two columns, as many rows as the match needs (up to twelve sides -> six rows).
            Label(t, Lang.T("ba_betui_side"), new Vector2(0f, -126f), 18, GUIManager.Instance.ValheimBeige, h: 30f);
            for (int i = 0; i < MaxSides; i++)
            {
                // A copy per iteration, so each lambda keeps its own index instead of sharing the
                // loop variable.
                int idx = i;
                float x = i % 2 == 0 ? -118f : 118f;
                // Two per row, 36 apart: buttons 10 and 11 sit in row five at -340.
                float y = -160f - (i / 2) * 36f;
                Button b = MakeButton(t, "", new Vector2(x, y), 228f, 32f, () => Choose(idx));
                _sideButtons.Add(b);
            }

            // The stake controls, as one block laid out from -384 to -520 for six rows of sides. `Refresh` moves the
            // whole block up by one row's height for each row the match does not need.
            GameObject low = new GameObject("ba_lower", typeof(RectTransform));
            _lower = low.GetComponent<RectTransform>();
            _lower.SetParent(t, false);
            _lower.anchorMin = _lower.anchorMax = _lower.pivot = new Vector2(0.5f, 1f);
            _lower.sizeDelta = new Vector2(Width, Height);
            _lower.anchoredPosition = Vector2.zero;
            // Everything added after this goes into the movable block instead of the panel.
            t = _lower;

            Label(t, Lang.T("ba_betui_stake"), new Vector2(0f, -384f), 18, GUIManager.Instance.ValheimBeige, h: 30f);
            for (int i = 0; i < Steps.Length; i++)
            {
                int step = Steps[i];
                // Each step button adds to the stake; `Refresh` then caps it to coins held and the
                // stake limit.
                MakeButton(t, "+" + step, new Vector2(-180f + i * 90f, -418f), 84f, 30f, () => { _stake += step; Refresh(); });
            }
            MakeButton(t, "0", new Vector2(180f, -418f), 84f, 30f, () => { _stake = 0; Refresh(); });

            _stakeText = Label(t, "", new Vector2(0f, -454f), 18, Color.white, h: 30f);
            _purse = Label(t, "", new Vector2(0f, -478f), 14, GUIManager.Instance.ValheimBeige, h: 30f);

            _place = MakeButton(t, Lang.T("ba_betui_place"), new Vector2(-60f, -520f), 220f, 36f, Place);
            MakeButton(t, Lang.T("ba_ui_close"), new Vector2(150f, -520f), 110f, 36f, Close);
        }

        // ------------------------------------------------------------------------------------------------------------

        private static bool DeskOk { get { return _desk != null && _desk.Valid; } }

        private void Choose(int index)
        {
            // Presses on hidden buttons, or after the side list shrank, are ignored.
            if (index < 0 || index >= _sides.Count)
            {
                return;
            }
            // Stores the side number, not the button index, so a reordered list keeps the choice.
            _chosen = _sides[index];
            Refresh();
        }

        private void Place()
        {
            Player me = Player.m_localPlayer;
            // Needs a valid desk, a player, a chosen side and a positive stake.
            if (!DeskOk || me == null || _chosen < 0 || _stake <= 0)
            {
                return;
            }
            string error;
            if (_desk.PlaceBet(me, _chosen, _stake, out error))
            {
                _stake = 0;
            }
            else if (error.Length > 0)
            {
                me.Message(MessageHud.MessageType.Center, error);
            }
            Refresh();
            _refreshAt = Time.time + 0.3f;   // let the coins' RPC come back before showing the new pile
        }

        private void LateUpdate()
        {
            if (!IsOpen)
            {
                return;
            }
            Player me = Player.m_localPlayer;
            // Dropped, died, or betting closed: the window would be telling a lie.
            if (me == null || me.IsDead() || !DeskOk || !_desk.BetsOpen)
            {
                Close();
                return;
            }
            // Escape, Use or B close the panel, but not on the opening frame or the one after,
            // when the opening press may still be read.
            if (Time.frameCount > _openedFrame + 1 && (ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyButtonB")))
            {
                Close();
                return;
            }
            // Refreshes at most every 0.25 s, or later after a bet is placed.
            if (Time.time >= _refreshAt)
            {
                Refresh();
            }
        }

        // A UI takes the mouse block with it; losing the panel while open must not strand that.
        private void OnDestroy()
        {
            if (_panel == this)
            {
                if (_blocking)
                {
                    GUIManager.BlockInput(false);
                    _blocking = false;
                }
                _root = null;
                _panel = null;
                _desk = null;
            }
        }

        private void Refresh()
        {
            // Set first, so even an early return waits before the next try.
            _refreshAt = Time.time + 0.25f;
            if (!DeskOk)
            {
                return;
            }
            Player me = Player.m_localPlayer;
            // With no player, id 0 looks up the stake and coins count as zero.
            long id = me != null ? me.GetPlayerID() : 0L;
            int staked = _desk.StakeOf(id, out int stakedSide);
            int? mySide = _desk.SideOf(me);

            _status.text = Lang.T("ba_bet_open", Mathf.CeilToInt(_desk.BetSecondsLeft), _desk.Pot);
            _odds.text = BetBoard.OddsLine(_desk);

            _sides.Clear();
            // Distinct sides in ascending order, capped to the twelve buttons.
            _sides.AddRange(_desk.Roster.Select(e => e.Side).Distinct().OrderBy(s => s).Take(MaxSides));
            // Fewer than six rows of sides: move the stake block up by the rows this match does not need and shrink
            // the panel to match.
            int rows = Mathf.Max(1, (_sides.Count + 1) / 2);
            if (rows != _rows)
            {
                _rows = rows;
                // Six rows is the full layout; two rows shift the block up 144 and shrink the
                // panel by as much.
                float shift = (6 - rows) * 36f;
                _lower.anchoredPosition = new Vector2(0f, shift);
                ((RectTransform)_root.transform).sizeDelta = new Vector2(Width, Height - shift);
            }
            for (int i = 0; i < _sideButtons.Count; i++)
            {
                Button b = _sideButtons[i];
                bool on = i < _sides.Count;
                b.gameObject.SetActive(on);
                if (!on)
                {
                    continue;
                }
                int side = _sides[i];
                int size = _desk.Roster.Count(e => e.Side == side);
                Text t = b.GetComponentInChildren<Text>();
                t.text = _desk.ColoredSide(side) + (size > 1 ? $" ({size})" : "");
                t.fontStyle = side == _chosen ? FontStyle.Bold : FontStyle.Normal;
                // Once staked, only that side; once fighting, only one's own side.
                b.interactable = (stakedSide < 0 || stakedSide == side) && (mySide == null || mySide.Value == side);
                var colors = b.colors;
                colors.normalColor = side == _chosen ? new Color(1f, 0.8f, 0.4f) : Color.white;
                b.colors = colors;
            }

            int coins = me != null ? me.GetInventory().CountItems(Desk.CoinName) : 0;
            // The stake is capped first to coins held, then to what the per-player limit still
            // allows.
            if (_stake > coins)
            {
                _stake = coins;
            }
            if (_stake > Cfg.MaxStake.Value - staked)
            {
                // Clamped at zero in case a stake already exceeds the limit.
                _stake = Mathf.Max(0, Cfg.MaxStake.Value - staked);
            }
            string sideName = _chosen >= 0 ? _desk.ColoredSide(_chosen) : "–";
            _stakeText.text = Lang.T("ba_betui_now", _stake, sideName);
            _purse.text = Lang.T("ba_betui_purse", coins) + (staked > 0 ? $"  ·  {Lang.T("ba_bet_yours", staked, _desk.ColoredSide(stakedSide))}" : "");
            _place.interactable = _chosen >= 0 && _stake > 0;
        }
    }
}
