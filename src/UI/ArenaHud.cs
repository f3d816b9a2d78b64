using BattleArena.Core;
using BattleArena.Gameplay;
using BattleArena.Visual;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace BattleArena.UI
{
    // The status line above the hotbar, and the countdown. Only while you are somewhere that matters: standing near a
    // fight, being in one, or having a bet on one. Everything else cost one comparison a frame.
    public class ArenaHud : MonoBehaviour
    {
        private static ArenaHud _instance;

        private GameObject _root;
        private Text _line;
        private Text _big;
        private int _lastCount = -1;
        private int _lastCall = -1;

        public static void Ensure()
        {
            // At most one instance, and none on a headless process.
            if (_instance != null || GUIManager.IsHeadless())
            {
                return;
            }
            GameObject go = new GameObject("BA_ArenaHud");
            // Survives scene loads; `_instance` is cleared only in `OnDestroy`.
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<ArenaHud>();
        }

        // What is being shown right now.
        public static string Shown
        {
            // Empty while hidden, so callers see nothing once the HUD is turned off.
            get { return _instance != null && _instance._line != null && _instance._root.activeSelf ? _instance._line.text : ""; }
        }

        private bool Build()
        {
            // Jotunn's front canvas may not exist yet; `LateUpdate` calls again each frame until
            // it does.
            if (GUIManager.CustomGUIFront == null)
            {
                return false;
            }
            _root = new GameObject("BA_HudRoot", typeof(RectTransform));
            RectTransform rt = (RectTransform)_root.transform;
            rt.SetParent(GUIManager.CustomGUIFront.transform, false);
            Vector2 top = new Vector2(0.5f, 1f);
            rt.anchorMin = rt.anchorMax = top;
            rt.anchoredPosition = new Vector2(0f, -70f);
            rt.sizeDelta = new Vector2(900f, 80f);

            _line = GUIManager.Instance.CreateText("", _root.transform, top, top, new Vector2(0f, 0f), GUIManager.Instance.AveriaSerifBold, 22,
                Color.white, true, Color.black, 900f, 34f, false).GetComponent<Text>();
            _line.alignment = TextAnchor.MiddleCenter;
            _line.supportRichText = true;
            // Left on, the line would take clicks meant for the game under it.
            _line.raycastTarget = false;   // `Text` defaults to true

            _big = GUIManager.Instance.CreateText("", _root.transform, top, top, new Vector2(0f, -60f), GUIManager.Instance.AveriaSerifBold, 54,
                GUIManager.Instance.ValheimOrange, true, Color.black, 300f, 70f, false).GetComponent<Text>();
            _big.alignment = TextAnchor.MiddleCenter;
            _big.raycastTarget = false;
            return true;
        }

        private void LateUpdate()
        {
            // With the option off, the HUD is treated as if no desk were near.
            Desk watched = Cfg.ShowHud.Value ? Watched() : null;
            if (watched == null)
            {
                if (_root != null && _root.activeSelf)
                {
                    _root.SetActive(false);
                }
                return;
            }
            if (_root == null && !Build())
            {
                return;
            }
            if (!_root.activeSelf)
            {
                _root.SetActive(true);
            }
            // The round prefix appears only in multi-round matches, e.g. "Round 2/3" followed by
            // spacing.
            string prefix = watched.Rules.Rounds > 1 ? Lang.T("ba_round", watched.Round, watched.Rules.Rounds) + "   " : "";
            if (watched.Phase == Phase.Idle)
            {
                float left = watched.StartIn;
                // One line while it is filling, the clock only once it is about to go.
                _line.text = watched.WaitingFor.Length > 0
                    ? Lang.T("ba_status_waitfor", watched.WaitingForName)
                    : Lang.T("ba_status_startin", Desk.Clock(Mathf.Max(0f, left)));
                // Once, and only at these three marks. Idle shows this line every frame, but the message only once each.
                var call = Mathf.CeilToInt(left);
                // A crossing is remembered only once the message is shown, so a missing MessageHud
                // retries the next frame instead of losing the call.
                if (left >= 0f && call != _lastCall && (call == 60 || call == 30 || call == 10))
                {
                    if (MessageHud.instance != null)
                    {
                        _lastCall = call;
                        MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, Lang.T("ba_ann_soon", call), 0, null, false, true);
                    }
                }
                // A left of 4.2 shows "5"; nothing is shown above five seconds or at zero.
                _big.text = left > 0f && left <= 5f ? Mathf.CeilToInt(left).ToString() : "";
                return;
            }
            // Past the wait, so the next match's wait calls its marks again.
            _lastCall = -1;
            switch (watched.Phase)
            {
                case Phase.Countdown:
                    _line.text = prefix + watched.SidesLine(false);
                    // Clamped to zero, so an overrun countdown shows 0 rather than a negative
                    // number.
                    int c = Mathf.CeilToInt(Mathf.Max(0f, watched.CountdownLength - watched.PhaseSeconds));
                    _big.text = c <= 5 ? c.ToString() : "";
                    // A tick only on the frame the count changes to 3, 2 or 1, not on every frame
                    // it stays there.
                    if (c != _lastCount && c <= 3 && c > 0)
                    {
                        Sfx.Tick(watched.transform.position);
                    }
                    _lastCount = c;
                    break;
                case Phase.Fight:
                    _line.text = prefix + watched.SidesLine(true) + "   " + watched.Clock();
                    _big.text = "";
                    break;
                default:   // Finished
                    _line.text = watched.ResultLine();
                    _big.text = "";
                    break;
            }
        }

        // First nearby desk, or one with the local player's bet, with something worth showing, or null.
        private static Desk Watched()
        {
            if (Player.m_localPlayer == null)
            {
                return null;
            }
            foreach (Desk d in Desk.All)
            {
                // An idle desk with no start time and nobody awaited is skipped, so the first desk
                // found with something to show wins.
                if (d == null || !d.Valid || (d.Phase == Phase.Idle && d.StartAt == 0L && d.WaitingFor.Length == 0))
                {
                    // Idle-with-nothing is not something anyone needs a line for.
                    continue;
                }
                if (d.LocalNear() || d.StakeOf(Player.m_localPlayer.GetPlayerID(), out _) > 0)
                {
                    return d;
                }
            }
            return null;
        }

        private void OnDestroy()
        {
            if (_instance == this)
            {
                _instance = null;
            }
        }
    }
}
