// Stand-in for the game's screen and input: the message HUD prints what it shows, hover text,
// the enemy health bars, map pins, the game camera, keys pressed by the host, the menus and the
// chat, localisation and the game's small utilities.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Audio;

public sealed class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance { get; set; }
    /// <summary>Where shown messages are printed; the console unless the host says otherwise.</summary>
    public static Action<string> Print = Console.WriteLine;

    /// <summary>
    /// The icon, showDespiteHiddenHUD and log arguments are ignored, and each message is printed
    /// through Print instead of being drawn on screen.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool showDespiteHiddenHUD = false)
        => ShowMessage(type, text, amount, icon, showDespiteHiddenHUD, true);

    public void ShowMessage(MessageType type, string text, int amount, Sprite icon, bool showDespiteHiddenHUD, bool log)
    {
        var shown = Plain(Localization.instance != null ? Localization.instance.Localize(text) : text);
        if (amount > 1) shown += " x" + amount;
        Print($"  [{(type == MessageType.Center ? "center" : "top left")}] {shown.Replace("\n", " / ")}");
    }

    /// <summary>Text as it reads on screen: rich-text tags gone.</summary>
    public static string Plain(string s) => Regex.Replace(s ?? "", "<[^>]*>", "");
}

public sealed class Hud : MonoBehaviour
{
    public static Hud instance { get; set; }
    public bool m_userHidden;
}

public sealed class EnemyHud : MonoBehaviour
{
    public sealed class HudData
    {
        public Character m_character;
        public float m_hoverTimer;
    }

    public static EnemyHud instance { get; set; }
    public Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();
    public float m_maxShowDistance = 10f, m_hoverShowDuration = 60f;

    void LateUpdate()
    {
        var p = Player.m_localPlayer;
        if (p != null) UpdateHuds(p, Time.deltaTime);
    }

    /// <summary>Bars for those near enough; a bar no longer wanted fades after its hover time.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHuds(Player player, float dt)
    {
        foreach (var c in Character.GetAllCharacters())
        {
            if (c == null || c == player || c.IsDead()) continue;
            if (TestShow(c, true) && !m_huds.ContainsKey(c)) m_huds[c] = new HudData { m_character = c };
        }
        foreach (var kv in m_huds.ToList())
        {
            var c = kv.Key;
            if (c == null || c.IsDead()) { m_huds.Remove(c); continue; }
            kv.Value.m_hoverTimer += dt;
            if (kv.Value.m_hoverTimer <= m_hoverShowDuration) continue;
            if (TestShow(c, true)) kv.Value.m_hoverTimer = 0f;
            else m_huds.Remove(c);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TestShow(Character c, bool isVisible)
    {
        var p = Player.m_localPlayer;
        return p != null && isVisible && (c.m_boss || Vector3.Distance(p.transform.position, c.transform.position) < m_maxShowDistance);
    }

    public bool Shows(Character c) => c != null && m_huds.ContainsKey(c);
}

public sealed class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Icon4 }

    public sealed class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
    }

    public static Minimap instance;
    public List<PinData> m_pins = new List<PinData>();
    /// <summary>
    /// In this stub the large map is never open.
    /// </summary>
    public static bool IsOpen() => false;

    /// <summary>
    /// The isChecked and ownerID arguments are ignored, and the pin is only kept in m_pins.
    /// </summary>
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);
}

public sealed class CameraEffects : MonoBehaviour { }

/// <summary>Follows the local player from behind; the listener rides with it.</summary>
public sealed class GameCamera : MonoBehaviour
{
    public static GameCamera instance { get; set; }
    public AudioListener m_listner;
    public float m_distance = 4f;

    void LateUpdate()
    {
        UpdateCamera(Time.deltaTime);
        UpdateListner();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCamera(float dt)
    {
        var p = Player.m_localPlayer;
        if (p == null) return;
        var eye = p.GetHeadPoint();
        transform.position = eye - p.transform.forward * m_distance + Vector3.up;
        transform.rotation = Quaternion.LookRotation(eye - transform.position);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateListner()
    {
        var p = Player.m_localPlayer;
        if (p != null && m_listner != null) m_listner.transform.position = p.GetHeadPoint();
    }
}

/// <summary>Keys the host presses, each down for one frame.</summary>
public static class ZInput
{
    static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
    static readonly Dictionary<string, KeyCode> Buttons = new Dictionary<string, KeyCode> { ["Use"] = KeyCode.E, ["JoyButtonB"] = KeyCode.JoystickButton1 };
    public static float Scroll;
    public static Vector2 MouseDelta;

    public static void Press(KeyCode key) => Down.Add(key);
    public static void Release() { Down.Clear(); Scroll = 0f; MouseDelta = Vector2.zero; }

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Down.Contains(key);
    public static bool GetButtonDown(string name) => Buttons.TryGetValue(name, out var k) && Down.Contains(k);
    public static float GetMouseScrollWheel() => Scroll;
    public static Vector2 GetMouseDelta() => MouseDelta;
}

public sealed class Chat : MonoBehaviour
{
    public static Chat instance { get; set; }
    /// <summary>
    /// In this stub chat never has focus.
    /// </summary>
    public bool HasFocus() => false;
}

public sealed class Menu : MonoBehaviour
{
    public static Menu instance { get; set; }
    bool _visible;
    public static bool IsVisible() => instance != null && instance._visible;
    public void Hide() => _visible = false;
}

/// <summary>
/// In this stub the inventory and text input are never open.
/// </summary>
public static class InventoryGui { public static bool IsVisible() => false; }
public static class TextInput { public static bool IsVisible() => false; }

public sealed class AudioMan : MonoBehaviour
{
    public static AudioMan instance { get; set; }
    public AudioMixer m_masterMixer;
}

/// <summary>Words by token in each language; the game here speaks English.</summary>
public sealed class Localization
{
    public static Localization instance { get; set; }
    readonly Dictionary<string, Dictionary<string, string>> _words = new Dictionary<string, Dictionary<string, string>>();

    public void AddWord(string language, string token, string text)
    {
        if (!_words.TryGetValue(language, out var d)) _words[language] = d = new Dictionary<string, string>();
        d[token] = text;
    }

    /// <summary>
    /// Words are always looked up in English.
    /// </summary>
    string Word(string token) => _words.TryGetValue("English", out var d) && d.TryGetValue(token, out var w) ? w : null;

    /// <summary>Each $token becomes its word; one with no word stays as it is.</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        return Regex.Replace(text, @"\$([A-Za-z0-9_]+)", m => Word(m.Groups[1].Value) ?? m.Value);
    }
}

public static class Utils
{
    public static string SaveDataPath = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "save");
    public static void SetSaveDataPath(string path) => SaveDataPath = path;
    public static float DistanceXZ(Vector3 a, Vector3 b) { float dx = a.x - b.x, dz = a.z - b.z; return Mathf.Sqrt(dx * dx + dz * dz); }
    public static string GetPrefabName(GameObject go) { var n = go.name; int i = n.IndexOf('('); return (i >= 0 ? n.Substring(0, i) : n).Trim(); }
    public static Camera GetMainCamera() => GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : null;
}
