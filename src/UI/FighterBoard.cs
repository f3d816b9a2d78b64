using System;
using System.Collections.Generic;
using System.Linq;
using BattleArena.Core;
using BattleArena.Gameplay;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace BattleArena.UI;

// A plain board in the corner listing who is there, coloured per side, greyed out once fallen, with a
// health bar. Plus pins on the minimap showing where every standing fighter is.
public class FighterBoard : MonoBehaviour
{
    /// <summary>
    /// One board per process. Ensure creates it, and OnDestroy clears the reference again.
    /// </summary>
    private static FighterBoard _instance;

    private const int MaxRows = 20;
    private const float RowH = 22f;
    private const float Width = 260f;

    // Rows and their elements are pooled: a row has a text, a dim background, and a filled bar on top.
    private readonly List<(GameObject go, Text text, Image back, Image fill)> _rows = new();
    private readonly Dictionary<ZDOID, Minimap.PinData> _pins = new();
    private GameObject _root;
    private Minimap _map;
    private float _tick;

    public static void Ensure()
    {
        // Headless instances have no GUI, so no board is made there.
        if (_instance != null || GUIManager.IsHeadless()) return;
        var go = new GameObject("BA_FighterBoard");
        // The board survives scene loads; its rows are built anew with a new overlay canvas, and
        // its pins added anew to a new minimap.
        DontDestroyOnLoad(go);
        _instance = go.AddComponent<FighterBoard>();
    }

    // How many rows are currently visible.
    public static int Shown => _instance != null && _instance._root != null && _instance._root.activeSelf
        ? _instance._rows.Count(r => r.go.activeSelf) : 0;

    // The board goes into the overlay canvas, anchored to the middle of the right edge and moved up a little.
    private bool Build()
    {
        // The overlay canvas may not exist yet. Returning false leaves _root null, so UpdateList
        // tries again on a later pass.
        if (GUIManager.CustomGUIFront == null) return false;
        // Rows of an earlier canvas went with it.
        _rows.Clear();
        _root = new GameObject("BA_FighterList", typeof(RectTransform));
        var root = (RectTransform)_root.transform;
        root.SetParent(GUIManager.CustomGUIFront.transform, false);
        root.anchorMin = root.anchorMax = new Vector2(1f, 0.5f);
        root.pivot = new Vector2(1f, 0.5f);
        root.anchoredPosition = new Vector2(-20f, 60f);
        root.sizeDelta = new Vector2(Width, MaxRows * RowH);

        for (var i = 0; i < MaxRows; i++)
        {
            var row = new GameObject($"row{i}", typeof(RectTransform));
            var rt = (RectTransform)row.transform;
            rt.SetParent(root, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            // Rows stack downwards from the top-left corner, one RowH apart. Row 3 sits at y =
            // -66.
            rt.anchoredPosition = new Vector2(0f, -i * RowH);
            // Making the row 3 units shorter than the row pitch leaves a visible gap between
            // neighbouring rows.
            rt.sizeDelta = new Vector2(Width, RowH - 3f);

            var t = GUIManager.Instance.CreateText("", rt, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                new Vector2(65f, 0f), GUIManager.Instance.AveriaSerifBold, 14, Color.white, true, Color.black,
                Width - 130f, RowH, false);
            var text = t.GetComponent<Text>();
            text.alignment = TextAnchor.MiddleLeft;
            text.supportRichText = true;
            text.raycastTarget = false;

            // Health: dark back bar then the filled one on top of it.
            var back = Bar(rt, "back", new Color(0f, 0f, 0f, 0.55f), x: 135f);
            // The fill sits one unit right of the back bar and is at most 118 by 7 against 120 by
            // 9. This leaves a one-unit dark frame around it.
            var fill = Bar(rt, "fill", Color.white, x: 136f);
            row.SetActive(false);
            _rows.Add((row, text, back, fill));
        }
        return true;
    }

    private static Image Bar(RectTransform parent, string n, Color c, float x)
    {
        var go = new GameObject(n, typeof(RectTransform));
        var rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);
        rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
        rt.pivot = new Vector2(0f, 0.5f);
        rt.anchoredPosition = new Vector2(x, 0f);
        rt.sizeDelta = new Vector2(120f, 9f);
        var img = go.AddComponent<Image>();
        img.color = c;
        img.raycastTarget = false;
        return img;
    }

    private void LateUpdate()
    {
        // The board is refreshed every 0.2 seconds rather than every frame.
        _tick -= Time.deltaTime;
        if (_tick > 0f) return;
        _tick = 0.2f;

        // Whose arena to show right now: the one being watched, else the one you stand in.
        var d = Spectator.Active ? Spectator.Watched : Watched();
        UpdateList(d);
        UpdatePins(d);
    }

    // The nearest arena that is not closed.
    private static Desk Watched()
    {
        // This returns the first arena in Desk.All order that passes the checks, or null when none
        // does.
        foreach (var d in Desk.All)
            if (d != null && d.Valid && d.Phase != Phase.Idle && d.LocalNear()) return d;
        return null;
    }

    private void UpdateList(Desk d)
    {
        var show = d != null && Cfg.ShowFighterList.Value && d.Phase != Phase.Idle;
        if (!show)
        {
            if (_root != null && _root.activeSelf) _root.SetActive(false);
            return;
        }
        // The board is built lazily on the first pass that has something to show.
        if (_root == null && !Build()) return;
        if (!_root.activeSelf) _root.SetActive(true);

        // A fixed order that does not shuffle when someone falls: by side.
        var rows = d.Roster.OrderBy(e => e.Side).ToList();
        for (var i = 0; i < _rows.Count; i++)
        {
            var row = _rows[i];
            if (i >= rows.Count)
            {
                if (row.go.activeSelf) row.go.SetActive(false);
                continue;
            }
            var e = rows[i];
            var fighting = Arena.IsStanding(d, e);
            var hp = Health(e);
            if (!row.go.activeSelf) row.go.SetActive(true);

            var name = Desk.NameOf(e);
            row.text.text = fighting
                ? $"<color={Desk.Hex(e.Side)}>{name}</color>"
                : $"<color=#777777>{name}</color>";
            var c = Desk.ColorOf(e.Side);
            row.fill.color = fighting ? c : new Color(0.35f, 0.35f, 0.35f, 0.9f);
            // The width never drops below 1, so a fallen fighter still shows a one-unit sliver. A
            // fighter at 50% health gets 118 * 0.5 = 59.
            row.fill.rectTransform.sizeDelta = new Vector2(Mathf.Max(1f, 118f * (fighting ? hp : 0f)), 7f);
        }
    }

    // Health from the fighter's own ZDO: if it is loaded the Character is on it, if not the last saved value.
    private static float Health(RosterEntry e)
    {
        // With no ZDOMan or no ZDO for the id, the fighter reads as 0 health.
        var z = ZDOMan.instance?.GetZDO(new ZDOID(e.User, e.Id));
        if (z == null) return 0f;
        var view = ZNetScene.instance.FindInstance(z);
        var c = view != null ? view.GetComponent<Character>() : null;
        // The value is clamped to 0..1 so the bar never grows past the back bar.
        if (c != null) return Mathf.Clamp01(c.GetHealthPercentage());
        var max = z.GetFloat(ZDOVars.s_maxHealth, 0f);
        // When no max health is stored, the fighter is shown as full. A missing current value also
        // falls back to max, which again reads as full.
        return max > 0f ? Mathf.Clamp01(z.GetFloat(ZDOVars.s_health, max) / max) : 1f;
    }

    // One pin per standing fighter, labelled with the fighter's name in the side's colour. The pins are
    // reconciled every pass, keyed by id; pins of fighters no longer standing, or of a match no longer
    // fighting, are removed.
    private void UpdatePins(Desk d)
    {
        var map = Minimap.instance;
        if (map == null) return;
        // Pins of an earlier minimap went with it.
        if (map != _map) _pins.Clear();
        _map = map;
        var show = d != null && Cfg.MapPins.Value && d.Phase == Phase.Fight;
        // Any pin whose id is not added here is removed below. When show is false, that means
        // every pin.
        var seen = new HashSet<ZDOID>();
        if (show)
            foreach (var e in d.Roster)
            {
                var id = new ZDOID(e.User, e.Id);
                var z = ZDOMan.instance.GetZDO(id);
                if (z == null || !Arena.IsStanding(d, e)) continue;
                seen.Add(id);
                var pos = z.GetPosition();
                var label = $"<color={Desk.Hex(e.Side)}>{Desk.NameOf(e)}</color>";
                // A null pin stored under an id is replaced with a freshly added one.
                if (_pins.TryGetValue(id, out var pin) && pin != null)
                {
                    pin.m_pos = pos;
                    // The name is only assigned when the label actually changed.
                    if (pin.m_name != label) pin.m_name = label;
                }
                else
                    _pins[id] = map.AddPin(pos, Minimap.PinType.Icon3, label, false, false);
            }
        // ToList takes a snapshot of the keys, because removing from _pins while enumerating it
        // would throw.
        foreach (var id in _pins.Keys.Where(k => !seen.Contains(k)).ToList())
        {
            if (_pins[id] != null) map.RemovePin(_pins[id]);
            _pins.Remove(id);
        }
    }

    private void OnDestroy()
    {
        if (_instance == this) _instance = null;
    }
}
