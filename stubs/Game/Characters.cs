// Stand-in for the game's characters: health, damage and death, movement on the ground,
// humanoids with their items and attacks, the local player (inventory, skills, stamina, emotes,
// god mode, place mode, death and respawn), tames and status effects.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public sealed class HitData
{
    public struct DamageTypes
    {
        public float m_blunt, m_slash, m_pierce, m_fire, m_frost, m_poison, m_spirit, m_lightning;
        public float GetTotalDamage() => m_blunt + m_slash + m_pierce + m_fire + m_frost + m_poison + m_spirit + m_lightning;
    }

    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean }

    public DamageTypes m_damage;
    public Vector3 m_point, m_dir;
    public float m_pushForce, m_staggerMultiplier = 1f;
    public bool m_blockable, m_dodgeable;
    public HitType m_hitType;
    public ZDOID m_attacker;

    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public void SetAttacker(Character c) => m_attacker = c != null && c.m_nview != null && c.m_nview.IsValid() ? c.GetZDOID() : ZDOID.None;
    public bool HaveAttacker() => !m_attacker.IsNone();
    public Character GetAttacker()
    {
        var zdo = ZDOMan.instance?.GetZDO(m_attacker);
        var v = zdo != null ? ZNetScene.instance?.FindInstance(zdo) : null;
        return v != null ? v.GetComponent<Character>() : null;
    }
}

public class StatusEffect : UnityEngine.Object { }
public sealed class SE_Burning : StatusEffect { }
public sealed class SE_Poison : StatusEffect { }
public sealed class SE_Frost : StatusEffect { }
public sealed class SE_Smoke : StatusEffect { }

public sealed class SEMan
{
    readonly List<StatusEffect> _effects = new List<StatusEffect>();
    public List<StatusEffect> GetStatusEffects() => _effects;
    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false) => _effects.Remove(se);
}

public sealed class ZSyncAnimation : MonoBehaviour
{
    public void SetBool(string name, bool value) => GetComponentInChildren<Animator>(true)?.SetBool(name, value);
    /// <summary>A one-off animation: nothing is drawn, so nothing is kept of it.</summary>
    public void SetTrigger(string name) { }
}

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned }

    static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public string m_group = "";
    public Faction m_faction;
    public bool m_boss, m_canSwim = true, m_flying, m_aiSkipTarget;
    /// <summary>Health at one star.</summary>
    public float m_health = 10f;
    public float m_walkSpeed = 2f, m_runSpeed = 6f, m_turnSpeed = 300f;
    public ZNetView m_nview;
    public ZSyncAnimation m_zanim;
    public Animator m_animator;
    public Rigidbody m_body;
    public HitData m_lastHit;
    readonly SEMan m_seman = new SEMan();
    protected bool m_dead;
    string m_emote = "";
    internal Vector3 MoveDir;
    internal bool Run;
    internal Vector3? LookPoint;

    public static List<Character> GetAllCharacters() => s_characters;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_animator = GetComponentInChildren<Animator>(true);
        m_body = GetComponent<Rigidbody>();
        s_characters.Add(this);
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        m_nview.Register<float, bool>("RPC_Heal", (s, hp, show) => Heal(hp, show));
        var zdo = m_nview.GetZDO();
        if (zdo.GetFloat(ZDOVars.s_maxHealth, 0f) <= 0f) zdo.Set(ZDOVars.s_maxHealth, m_health * GetLevel());
        if (zdo.GetFloat(ZDOVars.s_health, -1f) < 0f) zdo.Set(ZDOVars.s_health, GetMaxHealth());
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public BaseAI GetBaseAI() => GetComponent<BaseAI>();
    public SEMan GetSEMan() => m_seman;
    public virtual bool IsPlayer() => false;
    public bool IsDead() => m_dead;
    public bool IsTamed() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_tamed, false);
    public void SetTamed(bool tamed) { if (m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed); }
    public int GetLevel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_level, 1) : 1;

    public void SetLevel(int level)
    {
        if (!m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_level, Math.Max(1, level));
        SetMaxHealth(m_health * Math.Max(1, level));
        SetHealth(GetMaxHealth());
    }

    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;
    public float GetMaxHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, m_health) : m_health;
    public float GetHealthPercentage() => GetMaxHealth() > 0f ? GetHealth() / GetMaxHealth() : 0f;
    public void SetMaxHealth(float hp) { if (m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_maxHealth, hp); }
    public void SetHealth(float hp) { if (m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Clamp(hp, 0f, GetMaxHealth())); }

    public void Heal(float hp, bool showText = true)
    {
        // showText is ignored in this stub; the game shows the healed amount as floating text when
        // it is set.
        if (hp <= 0f || IsDead()) return;
        SetHealth(Mathf.Min(GetMaxHealth(), GetHealth() + hp));
    }

    public float GetRadius() { var c = GetComponent<CapsuleCollider>(); return c != null ? c.radius : 0.5f; }
    public float GetHeight() { var c = GetComponent<CapsuleCollider>(); return c != null ? c.height : 1.8f; }
    public Vector3 GetCenterPoint() => transform.position + Vector3.up * (GetHeight() * 0.5f);
    public Vector3 GetHeadPoint() => transform.position + Vector3.up * GetHeight();
    public virtual float GetSkillLevel(Skills.SkillType skill) => 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetHoverName() => Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;

    public bool InEmote() => m_emote.Length > 0;
    internal void SetEmote(string emote) => m_emote = emote ?? "";
    public void StopEmote() => m_emote = "";
    public string Emote => m_emote;

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }

    /// <summary>A blow: sent to the character's owner.</summary>
    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead() || !m_nview.IsOwner()) return;
        if (this is Player p && p.InGodMode()) return;
        // One player's blow lands on another only where the struck one has PvP on.
        if (this is Player struck && hit.GetAttacker() is Player by && by != struck && !struck.IsPVPEnabled()) return;
        // The raw total is taken: armour, resistances, blocking and stagger, which the game
        // applies to a blow before health drops, play no part here.
        float dmg = hit.GetTotalDamage();
        if (dmg <= 0f) return;
        m_lastHit = hit;
        SetHealth(GetHealth() - dmg);
        if (hit.m_pushForce > 0f && hit.m_dir.sqrMagnitude > 0f) transform.position += hit.m_dir.normalized * (hit.m_pushForce * 0.01f);
        GetBaseAI()?.OnDamaged(hit.GetAttacker());
        CheckDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckDeath()
    {
        if (IsDead() || GetHealth() > 0f) return;
        OnDeath();
    }

    protected virtual void OnDeath()
    {
        m_dead = true;
        // Death here destroys the object at once; the game first spawns the death effects and
        // ragdoll and drops the character's loot.
        ZNetScene.instance.Destroy(gameObject);
    }

    // Moves as the brain (or the player) asks, on the ground.
    protected virtual void FixedUpdate()
    {
        if (IsDead() || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        float dt = Time.fixedDeltaTime;
        var move = MoveDir; move.y = 0f;
        if (move.sqrMagnitude > 1e-4f)
        {
            transform.position += move.normalized * ((Run ? m_runSpeed : m_walkSpeed) * dt * Mathf.Min(1f, move.magnitude));
            if (!LookPoint.HasValue) Turn(move);
        }
        if (LookPoint.HasValue) { var to = LookPoint.Value - transform.position; to.y = 0f; Turn(to); }
        if (!m_flying && ZoneSystem.instance != null)
        {
            var p = transform.position;
            p.y = ZoneSystem.instance.GetGroundHeight(p);
            transform.position = p;
        }
    }

    void Turn(Vector3 dir)
    {
        if (dir.sqrMagnitude < 1e-6f) return;
        transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(dir), m_turnSpeed * Time.fixedDeltaTime);
    }
}

public class Humanoid : Character
{
    [Serializable]
    public sealed class ItemSet { public GameObject[] m_items = new GameObject[0]; }

    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    protected Inventory m_inventory = new Inventory();
    ItemDrop.ItemData m_rightItem;
    float m_nextAttack;

    protected override void Awake()
    {
        base.Awake();
        foreach (var g in m_defaultItems.Concat(m_randomWeapon.Take(1)))
        {
            var drop = g != null ? g.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            var item = m_inventory.AddItem(g, 1) ? m_inventory.GetAllItems().Last() : null;
            if (item != null && m_rightItem == null && item.IsWeapon()) m_rightItem = item;
        }
    }

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !m_inventory.GetAllItems().Contains(item)) return false;
        // Every item goes to the right hand and the effects flag is ignored; the game puts an item
        // in the hand or armour slot its type calls for.
        m_rightItem = item;
        return true;
    }

    /// <summary>Swings the weapon in hand at the target: a missile for a bow, a blow in reach otherwise.</summary>
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        var w = m_rightItem;
        if (w == null || IsDead() || Time.time < m_nextAttack || w.m_shared.m_attack == null) return false;
        // The weapon's attack is not played out here: swings are a fixed 1.2 s apart and the blow
        // lands on the call, where the game lands it on the animation's hit frame.
        m_nextAttack = Time.time + 1.2f;
        if (m_zanim != null) m_zanim.SetTrigger(w.m_shared.m_attack.m_attackAnimation);
        var dir = target != null ? (target.GetCenterPoint() - GetCenterPoint()).normalized : transform.forward;
        var hit = new HitData { m_damage = w.m_shared.m_damages, m_dir = dir, m_pushForce = 10f, m_hitType = HitData.HitType.EnemyHit, m_blockable = true, m_dodgeable = true };
        hit.SetAttacker(this);
        var missile = w.m_shared.m_attack.m_attackProjectile;
        if (missile != null)
        {
            var go = Instantiate(missile, GetCenterPoint() + dir * (GetRadius() + 0.3f), Quaternion.LookRotation(dir));
            // Missiles leave at a fixed 30 m/s here; the game takes the speed from the weapon's
            // attack.
            go.GetComponent<Projectile>()?.Setup(this, dir * 30f, -1f, hit, w, null);
            return true;
        }
        if (target != null && Utils.DistanceXZ(target.transform.position, transform.position) <= w.m_shared.m_aiAttackRange + target.GetRadius() + 0.5f)
        {
            hit.m_point = target.GetCenterPoint();
            target.Damage(hit);
        }
        return true;
    }
}

public interface IDoodadController { }

public sealed class Sadle : MonoBehaviour, IDoodadController
{
    public long User;
    public bool HaveValidUser() => User != 0 && Player.GetAllPlayers().Any(p => p.GetPlayerID() == User);
    public long GetUser() => User;
    public Character GetCharacter() => GetComponentInParent<Character>();
}

public sealed class Tameable : MonoBehaviour, Interactable
{
    public Sadle m_saddle;
    Character _character;
    MonsterAI _ai;

    void Awake() { _character = GetComponent<Character>(); _ai = GetComponent<MonsterAI>(); }
    void Update() { if (_character != null && _character.IsTamed()) UpdateSavedFollowTarget(); }

    public bool HaveRider() => m_saddle != null && m_saddle.HaveValidUser();
    public string GetText() => Localization.instance.Localize(_character.m_name) + (_character.IsTamed() ? " ( $hud_tame )" : "");

    public void Tame() => _character.SetTamed(true);

    /// <summary>A tame told to follow follows the one who told it, until told to stay.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !_character.IsTamed() || !(user is Player p)) return false;
        var zdo = _character.m_nview.GetZDO();
        bool follows = zdo.GetString(ZDOVars.s_follow, "") == p.GetPlayerName();
        zdo.Set(ZDOVars.s_follow, follows ? "" : p.GetPlayerName());
        // Told to stay, it stays where it stands: its patrol point is there.
        if (follows) _ai?.SetPatrolPoint(transform.position);
        p.Message(MessageHud.MessageType.Center, _character.GetHoverName() + (follows ? " $hud_tamestay" : " $hud_tamefollow"));
        return true;
    }

    /// <summary>Follows the player its ZDO names, or nobody.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSavedFollowTarget()
    {
        if (_ai == null || !_character.m_nview.IsValid()) return;
        var name = _character.m_nview.GetZDO().GetString(ZDOVars.s_follow, "");
        var p = name.Length > 0 ? Player.GetAllPlayers().FirstOrDefault(x => x.GetPlayerName() == name) : null;
        var want = p != null ? p.gameObject : null;
        if (_ai.GetFollowTarget() != want) _ai.SetFollowTarget(want);
    }
}

public sealed class Skills : MonoBehaviour
{
    public enum SkillType { None = 0, Swords = 1, Unarmed = 11, All = 999 }

    [Serializable]
    public sealed class SkillDef
    {
        public SkillType m_skill;
        public Sprite m_icon;
        public string m_description = "";
        public float m_increseStep = 1f;
    }

    public sealed class Skill
    {
        public SkillDef m_info;
        public float m_level, m_accumulator;
        /// <summary>Points needed for the next level.</summary>
        public float Requirement => 1f + m_level;
    }

    /// <summary>Every skill the game knows, its own and those mods add.</summary>
    public static readonly List<SkillDef> Defs = new List<SkillDef>();
    readonly Dictionary<SkillType, Skill> _skills = new Dictionary<SkillType, Skill>();

    public Skill GetSkill(SkillType type)
    {
        if (!_skills.TryGetValue(type, out var s))
            _skills[type] = s = new Skill { m_info = Defs.FirstOrDefault(d => d.m_skill == type) ?? new SkillDef { m_skill = type } };
        return s;
    }

    public float GetSkillLevel(SkillType type) => GetSkill(type).m_level;

    public void RaiseSkill(SkillType type, float factor)
    {
        var s = GetSkill(type);
        if (s.m_level >= 100f) return;
        s.m_accumulator += s.m_info.m_increseStep * factor;
        while (s.m_accumulator >= s.Requirement && s.m_level < 100f)
        {
            s.m_accumulator -= s.Requirement;
            s.m_level += 1f;
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, "$msg_skillup " + Localization.instance.Localize("$skill_" + type) + ": " + s.m_level);
        }
    }
}

/// <summary>The player's controls: walks where it is sent while it takes input.</summary>
public sealed class PlayerController : MonoBehaviour
{
    Player _player;
    void Awake() => _player = GetComponent<Player>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => _player != null && _player.TakeInput();

    void FixedUpdate()
    {
        if (_player == null || _player.IsDead()) return;
        bool input = TakeInput();
        if (!input || !_player.WalkTarget.HasValue) { _player.MoveDir = Vector3.zero; return; }
        var to = _player.WalkTarget.Value - _player.transform.position; to.y = 0f;
        if (to.magnitude < 0.3f) { _player.WalkTarget = null; _player.MoveDir = Vector3.zero; return; }
        _player.MoveDir = to.normalized;
        _player.Run = true;
    }
}

public sealed class Player : Humanoid
{
    public static Player m_localPlayer;
    static readonly List<Player> s_players = new List<Player>();
    public static int InputBlocked;

    public float m_stamina = 100f, m_maxStamina = 100f;
    string _name = "";
    bool _god, _ghost, _fly, _placeMode, _teleporting;
    Chair _chair;
    IDoodadController _doodad;
    internal Vector3? WalkTarget;
    Skills _skills;

    protected override void Awake()
    {
        base.Awake();
        _skills = GetComponent<Skills>() ?? gameObject.AddComponent<Skills>();
        s_players.Add(this);
    }

    protected override void OnDestroy() { base.OnDestroy(); s_players.Remove(this); if (m_localPlayer == this) m_localPlayer = null; }

    public static List<Player> GetAllPlayers() => s_players;
    public override bool IsPlayer() => true;

    public void SetPlayerID(long id, string name)
    {
        _name = name;
        var zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_playerID, id);
        zdo.Set(ZDOVars.s_playerName, name);
    }

    public long GetPlayerID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID, 0L) : 0L;
    public string GetPlayerName() => _name;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override string GetHoverName() => _name;
    public Skills GetSkills() => _skills;
    public override float GetSkillLevel(Skills.SkillType skill) => _skills.GetSkillLevel(skill);
    public void RaiseSkill(Skills.SkillType skill, float value = 1f) => _skills.RaiseSkill(skill, value);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseStamina(float v) => m_stamina = Mathf.Max(0f, m_stamina - v);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsPVPEnabled() => false;

    /// <summary>False while a panel, the chat, the menu or a mod holds the input.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => InputBlocked <= 0 && !Chat.instance.HasFocus() && !Menu.IsVisible() && !InventoryGui.IsVisible() && !TextInput.IsVisible();

    public void SetGodMode(bool god) => _god = god;
    public bool InGodMode() => _god;
    public bool InGhostMode() => _ghost;
    public bool InDebugFlyMode() => _fly;
    public bool InPlaceMode() => _placeMode;
    public void SetPlaceMode(bool on) => _placeMode = on;
    public bool IsTeleporting() => _teleporting;
    public bool IsAttached() => _chair != null;
    internal void AttachTo(Chair c) { _chair = c; transform.position = c.m_attachPoint != null ? c.m_attachPoint.position : c.transform.position; }
    public void AttachStop() { if (_chair == null) return; transform.position += _chair.transform.rotation * _chair.m_detachOffset; _chair = null; }
    public bool IsRiding() => _doodad is Sadle;
    public IDoodadController GetDoodadController() => _doodad;

    public bool StartEmote(string emote, bool oneshot = true)
    {
        if (IsDead()) return false;
        // oneshot is ignored: the emote stays until StopEmote, where the game ends a one-shot
        // emote once it has played.
        SetEmote(emote);
        return true;
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    protected override void FixedUpdate()
    {
        base.FixedUpdate();
        // Stamina refills at 6 per second on every step here, with none of the pause after use
        // that the game keeps.
        m_stamina = Mathf.Min(m_maxStamina, m_stamina + 6f * Time.fixedDeltaTime);
    }

    // The body stays where it fell; the game brings the player back after a while.
    protected override void OnDeath()
    {
        m_dead = true;
        MoveDir = Vector3.zero;
        WalkTarget = null;
        StopEmote();
        Message(MessageHud.MessageType.Center, "$msg_youdied");
        if (this == m_localPlayer && Game.instance != null) Game.instance.RequestRespawn(10f, true);
    }

    internal void Respawn(Vector3 at)
    {
        m_dead = false;
        _ghost = false;
        transform.position = at;
        SetHealth(GetMaxHealth());
        m_stamina = m_maxStamina;
        Message(MessageHud.MessageType.Center, "$msg_respawned");
    }
}
