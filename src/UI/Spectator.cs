using System;
using System.Collections.Generic;
using System.Linq;
using BattleArena.Core;
using BattleArena.Gameplay;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace BattleArena.UI;

// Watching a fight: someone who did not compete wants to see it, and anyone whose fighter has fallen wants
// to see the rest of it. Three modes, switchable any time — through a fighter's eyes, behind a fighter, or
// the whole enclosure from above. This object lives across scene loads.
public class Spectator : MonoBehaviour
{
    private static Spectator _instance;

    /// <summary>
    /// Watching is defined by having a desk. Stop clears the desk, which ends it.
    /// </summary>
    public static bool Active => _instance != null && _instance._desk != null;
    public static ViewMode Mode => _instance != null ? _instance._mode : ViewMode.Overview;
    public static Character Target => _instance != null ? _instance._target : null;

    private Desk _desk;
    private ViewMode _mode = ViewMode.Overview;
    private Character _target;
    private bool _auto;                 // started by falling, ends when the match does

    private float _yaw = 30f;
    private float _pitch = 35f;
    private float _zoom = 1f;

    // The pose the camera has been given so far, blended towards the computed one every frame.
    private Vector3 _camPos;
    private Quaternion _camRot = Quaternion.identity;
    private bool _camInit;
    private Text _hint;
    private GameObject _hintRoot;
    private int _startedFrame;

    // Ghost watching: a respawn is only let through while GhostRespawnAllowed is set.
    public static Desk PendingGhost;
    public static bool GhostRespawnAllowed;
    private bool _ghost;
    private bool _downStarted;
    private readonly List<(Renderer r, ShadowCastingMode m)> _hidden = new();

    public static bool Ghost => _instance != null && _instance._ghost;

    public static void Ensure()
    {
        if (_instance != null || GUIManager.IsHeadless()) return;
        var go = new GameObject("BA_Spectator");
        DontDestroyOnLoad(go);
        _instance = go.AddComponent<Spectator>();
    }

    public static void Start(Desk d, ViewMode mode, bool auto = false, Character follow = null)
    {
        Ensure();
        if (_instance == null || d == null) return;
        _instance._desk = d;
        _instance._mode = mode;
        _instance._auto = auto;
        // This forces the first pose to cut into place instead of blending from wherever the
        // camera was.
        _instance._camInit = false;
        // Key handling waits until two frames after this one, so the key that started watching
        // cannot stop it at once.
        _instance._startedFrame = Time.frameCount;
        // Without an explicit fighter, the first in Fighters() is chosen. That is null when no
        // fighter is loaded.
        _instance.SetTarget(follow ?? _instance.Next(null, 1));
        BattleArenaPlugin.Log.LogInfo($"Watching the fight ({mode}{(auto ? ", fallen" : "")}).");
    }

    // The ghost watches from the air; overview is the natural view from there.
    public static void StartGhost(Desk d)
    {
        Start(d, ViewMode.Overview);
        if (_instance != null) _instance._ghost = true;
    }

    public static void Stop()
    {
        if (_instance == null || _instance._desk == null) return;
        // Any renderers switched to shadow-only for the eyes view are put back before the target
        // is dropped.
        _instance.SetTarget(null);
        _instance._desk = null;
        _instance._auto = false;
        if (_instance._hintRoot != null) _instance._hintRoot.SetActive(false);
        // Leaving the ghost behind needs an actual respawn, which is allowed just for this call.
        if (_instance._ghost)
        {
            _instance._ghost = false;
            GhostRespawnAllowed = true;
            // The flag is set just around this call and cleared immediately after it.
            Game.instance?.RequestRespawn(0.5f, resetSpawnPoint: true);
            GhostRespawnAllowed = false;
        }
    }

    public static Desk Watched => _instance != null ? _instance._desk : null;

    // The nearest arena that is not closed, for starting to watch without signing up.
    public static Desk Watchable()
    {
        foreach (var d in Desk.All)
            if (d != null && d.Valid && d.Phase != Phase.Idle && d.LocalNear()) return d;
        return null;
    }

    // Everyone still alive, fighters first and then by side, in a fixed order so "next" cycles predictably.
    private List<Character> Fighters()
    {
        var list = new List<Character>();
        if (_desk == null) return list;
        foreach (var e in _desk.Roster)
        {
            var id = new ZDOID(e.User, e.Id);
            var z = ZDOMan.instance.GetZDO(id);
            var view = z != null ? ZNetScene.instance.FindInstance(z) : null;
            if (view == null) continue;                     // not loaded around the client
            var c = view.GetComponent<Character>();
            if (c != null && !c.IsDead() && c != Player.m_localPlayer) list.Add(c);
        }
        // Standing fighters come first, then the rest by side. The sort is stable, so roster order
        // breaks ties.
        return list.OrderBy(c => Arena.Of(c).What == Standing.Fighting ? 0 : 1)
                   .ThenBy(c => Arena.Of(c).Side).ToList();
    }

    private Character Next(Character from, int step)
    {
        var all = Fighters();
        if (all.Count == 0) return null;
        var i = from != null ? all.IndexOf(from) : -1;
        // A null target, or one no longer in the list, starts again at the first fighter.
        if (i < 0) return all[0];
        // The double modulo keeps the index non-negative when stepping backwards. For example, i =
        // 0 with 4 fighters and step -1 gives (-1 % 4 + 4) % 4 = 3.
        return all[((i + step) % all.Count + all.Count) % all.Count];
    }

    // Seen through their eyes, the watched fighter's renderers only cast shadows; the previous shadow
    // modes are kept in _hidden to be put back.
    private void SetTarget(Character c)
    {
        // The old target is always restored first, so no renderer stays shadow-only after a
        // switch.
        ShowTarget(true);               // the old one comes back
        _target = c;
        if (_mode == ViewMode.Eyes) ShowTarget(false);
    }

    private void ShowTarget(bool show)
    {
        if (show)
        {
            foreach (var (r, m) in _hidden)
                if (r != null) r.shadowCastingMode = m;
            _hidden.Clear();
            return;
        }
        if (_target == null) return;
        foreach (var r in _target.GetComponentsInChildren<Renderer>())
        {
            if (r is ParticleSystemRenderer) continue;  // spells, torches — they carry no body
            _hidden.Add((r, r.shadowCastingMode));
            r.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
        }
    }

    private void SetMode(ViewMode m)
    {
        ShowTarget(true);
        _mode = m;
        _camInit = false;               // different framing, so do not blend — cut to it
        if (m == ViewMode.Eyes) ShowTarget(false);
    }

    private void Update()
    {
        var player = Player.m_localPlayer;

        // Not watching: a hotkey next to the arena to join in, and — since a fallen fighter has nothing to
        // do on the ground — an automatic move to the match as it goes on.
        if (!Active)
        {
            // The hotkey only works while alive, and not while typing in chat or while a menu or
            // the inventory is open.
            if (player != null && !player.IsDead() && ZInput.GetKeyDown(Cfg.SpectateKey.Value)
                && (Chat.instance == null || !Chat.instance.HasFocus())
                && !Menu.IsVisible() && !InventoryGui.IsVisible())
            {
                var near = Watchable();
                // A player who is fighting cannot start watching by hotkey.
                if (near != null && Arena.Of(player).What != Standing.Fighting)
                    Start(near, ViewMode.Overview);
            }
            if (player != null && Cfg.AutoSpectateWhenDown.Value)
            {
                var mine = Arena.Of(player);
                // Fallen, and still in a fight to watch.
                if (mine.What == Standing.Down && mine.Desk != null && mine.Desk.Phase == Phase.Fight && !_downStarted)
                {
                    _downStarted = true;
                    Start(mine.Desk, ViewMode.Follow, auto: true,
                        follow: Fighters(mine.Desk).FirstOrDefault(c => Arena.Of(c).Side == mine.Side
                            && Arena.Of(c).What == Standing.Fighting));
                }
                if (mine.What != Standing.Down) _downStarted = false;
            }
            return;
        }

        // Watching: stop when the arena closes, or when a fallen watcher is up again and the fight is over.
        if (_desk == null || !_desk.Valid || _desk.Phase == Phase.Idle
            || (_auto && player != null && Arena.Of(player).What != Standing.Down && _desk.Phase != Phase.Fight))
        { Stop(); return; }

        // Input is ignored on the frame Start ran and the frame after it.
        if (!Menu.IsVisible() && Time.frameCount > _startedFrame + 1)
        {
            if (ZInput.GetKeyDown(Cfg.SpectateKey.Value)) { Stop(); return; }
            if (ZInput.GetKeyDown(KeyCode.D) || ZInput.GetKeyDown(KeyCode.RightArrow))
                SetTarget(Next(_target, 1));
            if (ZInput.GetKeyDown(KeyCode.A) || ZInput.GetKeyDown(KeyCode.LeftArrow))
                SetTarget(Next(_target, -1));
            if (ZInput.GetKeyDown(KeyCode.Alpha1)) SetMode(ViewMode.Overview);
            if (ZInput.GetKeyDown(KeyCode.Alpha2)) SetMode(ViewMode.Follow);
            if (ZInput.GetKeyDown(KeyCode.Alpha3)) SetMode(ViewMode.Eyes);

            var ms = ZInput.GetMouseDelta();
            _yaw += ms.x * 0.15f;
            // The stored pitch stays within -10..80. Each mode clamps it again to its own range.
            _pitch = Mathf.Clamp(_pitch - ms.y * 0.12f, -10f, 80f);
            var wheel = ZInput.GetMouseScrollWheel();
            // Each wheel notch scales zoom by 10%: from 1 to 0.9 scrolling in, or to 1.1 scrolling
            // out, always kept within 0.4..2.5.
            if (wheel != 0f) _zoom = Mathf.Clamp(_zoom * (wheel > 0 ? 0.9f : 1.1f), 0.4f, 2.5f);
        }

        // The watched fighter is gone — fall back to whoever is left.
        if (_target == null || _target.IsDead()) SetTarget(Next(null, 1));

        UpdateHint();
    }

    /// <summary>
    /// _desk is swapped temporarily so Fighters() can be reused, then restored before returning.
    /// </summary>
    private List<Character> Fighters(Desk d)
    {
        var old = _desk;
        _desk = d;
        var r = Fighters();
        _desk = old;
        return r;
    }

    private void LateUpdate()
    {
        // Escape stops watching, and closes the game menu if it opened.
        if (Active && Time.frameCount > _startedFrame + 1 && ZInput.GetKeyDown(KeyCode.Escape))
        {
            if (Menu.IsVisible()) Menu.instance.Hide();
            Stop();
        }
    }

    // Called from the camera patch. Writes the pose every frame.
    public static void Drive(Transform cam, float dt) => _instance?.DriveCamera(cam, dt);

    private void DriveCamera(Transform cam, float dt)
    {
        var center = _desk.FieldCenter + Vector3.up * 1f;
        Vector3 pos;
        Quaternion rot;
        var speed = 6f;

        if (_mode == ViewMode.Eyes && _target != null)
        {
            // From the eyes: at the head and slightly ahead, looking where they look.
            var head = HeadOf(_target);
            var eye = head != null ? head.position : _target.GetHeadPoint();

            // The head follows the body animation, which dips during a swing; keep the eye from sinking
            // below a fixed height over the feet.
            var floor = _target.transform.position.y + 0.7f;
            if (eye.y < floor) eye.y = floor;
            var forward = _target.transform.forward;
            // The eye is pushed forward by at least 0.15, more for wide characters. A radius of 1
            // gives 0.35.
            pos = eye + forward * Mathf.Max(0.15f, _target.GetRadius() * 0.35f);
            rot = Quaternion.LookRotation(forward, Vector3.up)
                  * Quaternion.Euler(Mathf.Clamp(_pitch - 35f, -30f, 30f) * 0.5f + 6f, 0f, 0f);
            speed = 10f;
        }
        else if (_mode == ViewMode.Follow && _target != null)
        {
            // Over the shoulder, looking at the fighter rather than past them.
            var r = _target.GetRadius();
            // For a radius of 0.5 at zoom 1, the camera sits 3.2 + 1.5 = 4.7 away.
            var dist = (3.2f + r * 3f) * _zoom;
            var look = _target.GetCenterPoint() + Vector3.up * 0.3f;
            var dir = Quaternion.Euler(Mathf.Clamp(_pitch, 5f, 60f), _yaw, 0f);
            pos = look - dir * Vector3.forward * dist;
            rot = Quaternion.LookRotation(look - pos, Vector3.up);
        }
        else
        {
            // The whole enclosure: back far enough to get all of it into frame.
            var dist = Mathf.Max(8f, _desk.FieldRadius);
            var dir = Quaternion.Euler(Mathf.Clamp(_pitch, 25f, 80f), _yaw, 0f);
            pos = center - dir * Vector3.forward * dist * 1.4f * _zoom;
            rot = Quaternion.LookRotation(center - pos, Vector3.up);
        }

        // Do not let the camera sink into the ground — over a rise it would otherwise see nothing but dirt.
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(pos, out var h, 1000) && pos.y < h + 0.3f)
            pos.y = h + 0.3f;

        if (!_camInit)
        {
            _camInit = true;
            _camPos = pos; _camRot = rot;
        }
        // Time-based blend, so it does not depend on the frame rate.
        var t = 1f - Mathf.Exp(-speed * dt);
        _camPos = Vector3.Lerp(_camPos, pos, t);
        _camRot = Quaternion.Slerp(_camRot, rot, t);
        cam.SetPositionAndRotation(_camPos, _camRot);
    }

    // The eyes are at the head bone, found by name.
    private static Transform HeadOf(Character c)
    {
        foreach (var t in c.GetComponentsInChildren<Transform>())
        {
            var n = t.name.ToLowerInvariant();
            // The match is case-insensitive and the first hit in hierarchy order wins. A null
            // result makes the eyes fall back to GetHeadPoint.
            if (n == "head" || n.EndsWith(":head") || n == "def-head") return t;
        }
        return null;
    }

    private void UpdateHint()
    {
        // The hint is built lazily. If the canvas is missing, no hint is shown this frame and it
        // is tried again on the next.
        if (_hintRoot == null)
        {
            if (GUIManager.CustomGUIFront == null) return;
            _hintRoot = new GameObject("BA_SpectateHint", typeof(RectTransform));
            var rt = (RectTransform)_hintRoot.transform;
            rt.SetParent(GUIManager.CustomGUIFront.transform, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f);
            rt.anchoredPosition = new Vector2(0f, 90f);
            rt.sizeDelta = new Vector2(1100f, 60f);
            _hint = GUIManager.Instance.CreateText("", _hintRoot.transform,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero,
                GUIManager.Instance.AveriaSerifBold, 18, Color.white, true, Color.black, 1100f, 60f, false)
                .GetComponent<Text>();
            _hint.alignment = TextAnchor.MiddleCenter;
            _hint.supportRichText = true;
            _hint.raycastTarget = false;
        }
        if (!_hintRoot.activeSelf) _hintRoot.SetActive(true);

        var who = _target != null
            ? $"<color={Desk.Hex(Arena.Of(_target).Side)}>{_target.GetHoverName()}</color>" : "–";
        // The localisation key comes from the mode name, for example "ba_view_overview".
        var view = Lang.T("ba_view_" + _mode.ToString().ToLowerInvariant());
        var key = Cfg.SpectateKey.Value.ToString();
        _hint.text = (_ghost ? Lang.T("ba_ghost") + "\n" : "")
            + Lang.T("ba_spectate_line", view, who) + "\n<size=80%>" + Lang.T("ba_spectate_keys", key) + "</size>";
    }

    private void OnDestroy()
    {
        // Any renderers still set to shadow-only are restored when this object is destroyed.
        ShowTarget(true);
        if (_instance == this) _instance = null;
    }
}
