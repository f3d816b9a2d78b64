// Stand-in for what the player does in the game: building with the hammer, the console's spawn,
// walking, using, hovering, striking, pressing keys and clicking panels, and what the screen
// shows. The host's script lines call these; each prints what the game shows meanwhile.
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

public static partial class GameHost
{
    static void Say(string line) => MessageHud.Print(line);
    static Player Me => Player.m_localPlayer;

    /// <summary>Start at the start menu: a new world, the local player at the origin.</summary>
    public static void Play()
    {
        if (FejdStartup.instance == null) { Say("  not at the start menu"); return; }
        FejdStartup.instance.TransitionToMainScene();
        Engine.Step();
    }

    static Vector3 Ground(float x, float z) => new Vector3(x, ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z)), z);

    public static GameObject Place(string prefab, float x, float z, float yaw)
    {
        var p = ZNetScene.instance?.GetPrefab(prefab);
        if (p == null || p.GetComponent<Piece>() == null) { Say($"  no piece {prefab}"); return null; }
        var go = UnityEngine.Object.Instantiate(p, Ground(x, z), Quaternion.Euler(0f, yaw, 0f));
        Say($"  built {prefab} #{Id(go)}");
        Engine.Step();
        return go;
    }

    public static GameObject Spawn(string prefab, float x, float z, bool tame, int stars)
    {
        var p = ZNetScene.instance?.GetPrefab(prefab);
        if (p == null) { Say($"  no prefab {prefab}"); return null; }
        var go = UnityEngine.Object.Instantiate(p, Ground(x, z), Quaternion.identity);
        var c = go.GetComponent<Character>();
        if (c != null && stars > 0) c.SetLevel(stars + 1);
        if (tame) go.GetComponent<Tameable>()?.Tame();
        Say($"  spawned {prefab} #{Id(go)}");
        Engine.Step();
        return go;
    }

    /// <summary>The world's spawn system trying that point: the creature appears where it agrees.</summary>
    public static GameObject Wild(string prefab, float x, float z)
    {
        var p = ZNetScene.instance?.GetPrefab(prefab);
        if (p == null) { Say($"  no prefab {prefab}"); return null; }
        var go = UnityEngine.Object.FindObjectsByType<SpawnSystem>(FindObjectsSortMode.None)[0].Spawn(new SpawnSystem.SpawnData { m_prefab = p }, Ground(x, z));
        Say(go != null ? $"  spawned {prefab} #{Id(go)}" : string.Format(CultureInfo.InvariantCulture, "  no spawn at ({0}, {1})", x, z));
        Engine.Step();
        return go;
    }

    /// <summary>Walks there, as long as it takes (two minutes at most).</summary>
    public static void GoTo(float x, float z)
    {
        Me.WalkTarget = new Vector3(x, 0f, z);
        Engine.Run(120f, () => !Me.WalkTarget.HasValue || Me.IsDead());
        Say($"  at {Me.transform.position}");
    }

    public static void Give(string item, int amount)
    {
        if (Me.GetInventory().AddItem(item, amount, 1, 0, 0L, "", false, false) == null) Say($"  no item {item}");
        else Say($"  {item} x{Me.GetInventory().CountItems(ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.m_shared.m_name)}");
    }

    public static void Hammer()
    {
        Me.SetPlaceMode(!Me.InPlaceMode());
        Say(Me.InPlaceMode() ? "  hammer out" : "  hammer away");
        Engine.Step();
    }

    /// <summary>The build menu's entry: name, tab, cost and station.</summary>
    public static string Menu(string prefab)
    {
        var table = Prefab("Hammer").GetComponent<PieceTable>();
        var go = table.m_pieces.FirstOrDefault(p => p != null && p.name == prefab);
        var piece = go != null ? go.GetComponent<Piece>() : null;
        if (piece == null) return $"  {prefab} is not in the hammer's menu";
        var loc = Localization.instance;
        var cost = string.Join(", ", piece.m_resources.Select(r => $"{Utils.GetPrefabName(r.m_resItem.gameObject)}:{r.m_amount}"));
        var station = piece.m_craftingStation != null ? loc.Localize(piece.m_craftingStation.m_name) : "none";
        return $"  {loc.Localize(piece.m_name)} | tab {piece.m_category} | cost {cost} | station {station}";
    }

    static string Id(GameObject go) { var v = go.GetComponent<ZNetView>(); return v != null && v.IsValid() ? v.GetZDO().m_uid.ID.ToString() : "?"; }

    /// <summary>"#ID", or the nearest object of that prefab.</summary>
    public static GameObject Find(string target)
    {
        var all = ZNetScene.instance.Instances.Where(v => v != null).Select(v => v.gameObject);
        if (target.StartsWith("#"))
            return all.FirstOrDefault(g => Id(g) == target.Substring(1));
        return all.Where(g => Utils.GetPrefabName(g) == target && g != Me.gameObject)
            .OrderBy(g => Vector3.Distance(g.transform.position, Me.transform.position)).FirstOrDefault();
    }

    public static void Use(string target, bool alt)
    {
        var go = Find(target);
        var it = go != null ? go.GetComponents<Interactable>().FirstOrDefault() ?? go.GetComponentInChildren<Interactable>() : null;
        if (it == null) { Say($"  nothing to use: {target}"); return; }
        if (!it.Interact(Me, false, alt)) Say("  nothing happens");
        Engine.Step();
    }

    public static string Hover(string target)
    {
        var go = Find(target);
        var h = go != null ? go.GetComponents<Hoverable>().FirstOrDefault() ?? go.GetComponentInChildren<Hoverable>() : null;
        if (h == null)
        {
            var c = go != null ? go.GetComponent<Character>() : null;
            return c != null ? "  " + MessageHud.Plain(c.GetHoverName()) : $"  nothing to hover: {target}";
        }
        return "  " + MessageHud.Plain(h.GetHoverText()).Replace("\n", "\n  ");
    }

    /// <summary>Stamina a strike costs.</summary>
    public const float StrikeStamina = 10f;

    public static void Hit(string target, float damage)
    {
        var go = Find(target);
        if (go == null) { Say($"  nothing to hit: {target}"); return; }
        Me.UseStamina(StrikeStamina);
        var hit = new HitData { m_damage = new HitData.DamageTypes { m_slash = damage }, m_point = go.transform.position, m_dir = (go.transform.position - Me.transform.position).normalized, m_hitType = HitData.HitType.PlayerHit };
        hit.SetAttacker(Me);
        var c = go.GetComponent<Character>();
        if (c != null) c.Damage(hit); else go.GetComponent<WearNTear>()?.Damage(hit);
        Engine.Step();
    }

    /// <summary>Shoots a wood arrow from the chest toward the point that high above the ground, as a bow would; the world runs on while it flies.</summary>
    public static void Shoot(float x, float z, float height)
    {
        var ammo = ObjectDB.instance.GetItemPrefab("ArrowWood").GetComponent<ItemDrop>().m_itemData;
        var missile = ammo.m_shared.m_attack.m_attackProjectile;
        var from = Me.GetCenterPoint();
        var aim = Ground(x, z) + Vector3.up * height;
        // Aimed above the point by what the arrow drops on its way there.
        float t = Vector3.Distance(aim, from) / ArrowSpeed;
        aim.y += 0.5f * missile.GetComponent<Projectile>().m_gravity * t * t;
        var dir = (aim - from).normalized;
        var go = UnityEngine.Object.Instantiate(missile, from + dir * (Me.GetRadius() + 0.3f), Quaternion.LookRotation(dir));
        var hit = new HitData { m_damage = new HitData.DamageTypes { m_pierce = ArrowDamage }, m_dir = dir, m_hitType = HitData.HitType.PlayerHit };
        hit.SetAttacker(Me);
        var arrow = go.GetComponent<Projectile>();
        arrow.Setup(Me, dir * ArrowSpeed, 10f, hit, null, ammo);
        var at = go.transform.position;
        Engine.Run(arrow.m_ttl, () => { if (arrow != null) at = arrow.transform.position; return arrow == null || arrow.m_didHit; });
        Say($"  the arrow ends at {at}");
    }

    /// <summary>A wood arrow's pierce and a bow's draw speed.</summary>
    public const float ArrowDamage = 22f, ArrowSpeed = 50f;

    /// <summary>The mouse wheel turns that many notches for one frame.</summary>
    public static void Wheel(float notches)
    {
        ZInput.Scroll = notches;
        Engine.Step();
        ZInput.Release();
    }

    /// <summary>The key is down for one frame.</summary>
    public static void Key(string key)
    {
        if (!Enum.TryParse(key, out KeyCode k)) { Say($"  no key {key}"); return; }
        ZInput.Press(k);
        Engine.Step();
        ZInput.Release();
    }

    public static void Click(string label)
    {
        var button = UnityEngine.Object.FindObjectsByType<Button>(FindObjectsSortMode.None)
            .FirstOrDefault(b => MessageHud.Plain(b.GetComponentInChildren<Text>()?.text ?? "").Trim() == label);
        if (button == null) { Say($"  no button {label}"); return; }
        if (!button.interactable) { Say($"  {label} cannot be clicked now"); return; }
        button.onClick.Invoke();
        Engine.Step();
    }

    public static void Type(string text)
    {
        var field = UnityEngine.Object.FindObjectsByType<InputField>(FindObjectsSortMode.None).FirstOrDefault();
        if (field == null) { Say("  no text field open"); return; }
        field.text = field.characterLimit > 0 && text.Length > field.characterLimit ? text.Substring(0, field.characterLimit) : text;
        Engine.Step();
    }

    /// <summary>Every text on screen, the rings drawn on the ground, and the map's pins.</summary>
    public static string Screen()
    {
        var sb = new StringBuilder();
        foreach (var t in UnityEngine.Object.FindObjectsByType<Text>(FindObjectsSortMode.None))
        {
            var s = MessageHud.Plain(t.text).Trim();
            if (s.Length > 0) sb.Append("  ").Append(s.Replace("\n", "\n  ")).Append('\n');
        }
        foreach (var ring in UnityEngine.Object.FindObjectsByType<CircleProjector>(FindObjectsSortMode.None))
            sb.Append(string.Format(CultureInfo.InvariantCulture, "  ring {0:0.#} m at ({1:0.0}, {2:0.0})\n", ring.m_radius, ring.transform.position.x, ring.transform.position.z));
        foreach (var pin in Minimap.instance.m_pins)
            sb.Append($"  pin {MessageHud.Plain(pin.m_name)} at ({pin.m_pos.x:0.0}, {pin.m_pos.z:0.0})\n");
        return sb.ToString().TrimEnd('\n');
    }

    /// <summary>Where the camera is; each character within 60 m: name as shown, health, place, whether it stands or lies, whether its bar is up;
    /// the local player's stamina; the colour its name is drawn in and that of a ring under it.</summary>
    public static string Look()
    {
        var sb = new StringBuilder($"  camera at {GameCamera.instance.transform.position}\n");
        foreach (var c in Character.GetAllCharacters().Where(c => c != null && Vector3.Distance(c.transform.position, Me.transform.position) < 60f))
        {
            var anim = c.GetComponentInChildren<Animator>(true);
            bool lying = c.IsDead() || c.Emote == "rest" || (anim != null && anim.GetBool("sleeping"));
            var name = c.GetHoverName();
            sb.Append(string.Format(CultureInfo.InvariantCulture, "  {0} #{1}: {2:0}/{3:0} hp at {4} {5}{6}{7}\n",
                MessageHud.Plain(name), Id(c.gameObject), c.GetHealth(), c.GetMaxHealth(), c.transform.position,
                c.IsDead() ? "dead" : lying ? "lying" : "standing", EnemyHud.instance.Shows(c) ? ", bar shown" : "",
                c == Me ? string.Format(CultureInfo.InvariantCulture, ", stamina {0:0.00}/{1:0.00}", Me.m_stamina, Me.m_maxStamina) : ""));
            var tag = Regex.Match(name, "<color=([^>]*)>");
            if (tag.Success) sb.Insert(sb.Length - 1, ", name " + tag.Groups[1].Value.ToUpperInvariant());
            var ring = c.transform.Cast<Transform>().FirstOrDefault(t => t.gameObject.activeSelf && t.name.EndsWith("ring"))?.GetComponent<MeshRenderer>();
            if (ring != null) sb.Insert(sb.Length - 1, ", ring #" + ColorUtility.ToHtmlStringRGB(ring.sharedMaterial.color));
        }
        return sb.ToString().TrimEnd('\n');
    }

    public static void Wait(float seconds) => Engine.Run(seconds);
}
