/*
 * Runs a creature's or player's part in arena rounds and is added to each character found near a
 * desk or banner. Each frame the Status getter reads the character's standing from Arena. Think
 * answers for the AI, and its return value says whether the creature's own brain may run.
 * EnterFight saves and switches off flee, fire, follow, sleep and patrol settings for the round,
 * and LeaveFight puts them back; the patrol point is kept on the ZDO. Creatures that lack a usable
 * weapon get a scripted brawl, in which StartBlow begins the blow and UpdatePendingHit deals its
 * damage after the windup. A fall is recorded by writing the round key under Keys.Down, which lets
 * each round report and credit a fall once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BattleArena.Core;
using BattleArena.UI;
using HarmonyLib;
using UnityEngine;
using BAnim = BattleArena.Visual.BrawlAnim;
using BepInEx.Logging;

namespace BattleArena.Gameplay
{
    public class Contender : MonoBehaviour
    {
        /// <summary>
        /// Classify runs once, on the first read of NeedsBrawl, and _needsBrawl holds its answer.
        /// </summary>
        bool _brawlKnown, _needsBrawl;
        /// <summary>
        /// An inventory item whose enemy-targeted attack animation exists on the animator. When it
        /// is null, the blow comes from _trigger or, failing that, from the profile's Blow RPC.
        /// </summary>
        ItemDrop.ItemData _weapon;
        string _trigger;
        BrawlProfile _profile;
        Character _hitTarget;
        /// <summary>
        /// _hitAt is when the pending blow lands, or -1 when no blow is pending. It blocks new
        /// blows in BrawlBrain and is used up by UpdatePendingHit. _nextBlow is the earliest time a
        /// new blow may start.
        /// </summary>
        float _hitAt = -1f, _nextBlow;
        /// <summary>
        /// Starting at -1 makes the first Profile read build the profile for any max health above
        /// -0.5.
        /// </summary>
        float _profileHealth = -1;
        public bool NeedsBrawl { get { if (!_brawlKnown) Classify(); return _needsBrawl; } }

        /// <summary>
        /// Players and characters without a BaseAI never brawl. A MonsterAI with a usable weapon
        /// keeps its own brain. Any other humanoid that has one brawls through StartAttack.
        /// Creatures without a weapon use the first trigger from the list that the animator has, or
        /// the profile's blow if none matches.
        /// </summary>
        void Classify()
        {
            _brawlKnown = true;
            if (Character is Player || AI == null) { _needsBrawl = false; return; }
            var an = Character.GetComponentInChildren<Animator>();
            ItemDrop.ItemData weapon = null;
            if (Humanoid != null && Humanoid.GetInventory() != null)
                foreach (var it in Humanoid.GetInventory().GetAllItems())
                {
                    var sh = it?.m_shared;
                    if (sh?.m_attack != null && sh.m_aiTargetType == ItemDrop.ItemData.AiTarget.Enemy
                        && HasParam(an, sh.m_attack.m_attackAnimation)) { weapon = it; break; }
                }
            // A MonsterAI that already holds a usable weapon can fight on its own, so it is left
            // alone.
            if (Monster != null && weapon != null) { _needsBrawl = false; return; }

            _needsBrawl = true;
            _weapon = weapon;
            if (_weapon == null)
                foreach (var t in new[] { "attack_bite", "attack1", "attack_headbutt", "attack_horn", "attack", "base_attack", "attack_stomp" })
                    if (HasParam(an, t)) { _trigger = t; break; }
            BattleArenaPlugin.Log.LogInfo(Utils.GetPrefabName(gameObject) + " brawls with " +
                (_weapon != null ? "its " + _weapon.m_shared.m_name : _trigger != null ? "its " + _trigger : "our " + Profile.Blow));
        }

        /// <summary>
        /// Scans the animator's parameters one by one. It returns false for a null animator, an
        /// empty name or a missing controller.
        /// </summary>
        static bool HasParam(Animator an, string name)
        {
            if (an == null || string.IsNullOrEmpty(name) || an.runtimeAnimatorController == null) return false;
            foreach (var p in an.parameters) if (p.name == name) return true;
            return false;
        }

        /// Rebuilt whenever the creature's max health changes, so scaling and level-ups count.
        public BrawlProfile Profile
        {
            // The profile is rebuilt only when max health has moved by more than 0.5. For example,
            // a profile built at 100 is rebuilt after a level-up to 150 but kept at 100.3. The
            // config damage multiplier is applied at each rebuild, so a config change takes effect
            // at the next rebuild.
            get
            {
                float max = Character.GetMaxHealth();
                if (Mathf.Abs(max - _profileHealth) > 0.5f)
                {
                    _profileHealth = max;
                    _profile = Brawl.For(Utils.GetPrefabName(gameObject), Character.GetRadius(), max);
                    _profile.Damage *= Cfg.BrawlDamage.Value;
                }
                return _profile;
            }
        }

        /// <summary>
        /// Runs while the owner's brawler is fighting. It first settles any blow that is due, then
        /// chases or faces the nearest foe. Reach is the sum of both radii plus 0.5. With a weapon
        /// it is at least 80% of the weapon's AI range plus the foe's radius. For example, radii
        /// 0.5 and 0.6 give 1.6, and a range of 3 gives 2.4 + 0.6 = 3.0.
        /// </summary>
        void BrawlBrain(float dt)
        {
            UpdatePendingHit();
            // Clearing the static target keeps the creature from turning on structures.
            if (Monster != null) Monster.m_targetStatic = null;
            var foe = Arena.NearestFoe(Character);
            if (foe == null) { AI.StopMoving(); return; }
            if (Monster != null) Monster.m_targetCreature = foe;

            var to = foe.transform.position - transform.position; to.y = 0;
            float dist = to.magnitude;
            float reach = Character.GetRadius() + foe.GetRadius() + .5f;
            if (_weapon != null) reach = Mathf.Max(reach, _weapon.m_shared.m_aiAttackRange * .8f + foe.GetRadius());
            if (dist > reach)
            {
                // Closer than 6 m it steers straight at the foe; farther away it pathfinds with
                // MoveTo.
                if (dist < 6f) AI.MoveTowards(to.normalized, true);
                else AI.MoveTo(dt, foe.transform.position, 0, true);
                return;
            }
            AI.LookAt(foe.GetCenterPoint());
            // A blow starts only when the cooldown is over, no hit is pending and the foe is
            // within 45 degrees of facing. In both branches the creature stops, so it stays
            // planted while it turns.
            if (Time.time >= _nextBlow && _hitAt < 0 && AI.IsLookingAt(foe.transform.position, 45f))
            { AI.StopMoving(); StartBlow(foe); }
            else AI.StopMoving();
        }

        /// <summary>
        /// The next blow waits Interval times a random 0.85 to 1.2, so an interval of 2 gives 1.7
        /// to 2.4 s. When the weapon attack starts, no pending hit is set and UpdatePendingHit adds
        /// no damage. When StartAttack fails, the code falls through to the trigger or RPC blow.
        /// </summary>
        void StartBlow(Character t)
        {
            var p = Profile;
            _nextBlow = Time.time + p.Interval * UnityEngine.Random.Range(.85f, 1.2f);
            if (_weapon != null && Humanoid != null)
            {
                if (Humanoid.GetCurrentWeapon() != _weapon) Humanoid.EquipItem(_weapon, false);
                if (Humanoid.StartAttack(t, false))
                {
                    string tag = Utils.GetPrefabName(gameObject) + "(weapon)";
                    Landed.TryGetValue(tag, out int n); Landed[tag] = n + 1;
                    return;
                }
            }
            // Without a trigger, the blow is sent to every peer so that each one's BrawlAnim plays
            // it. The hit lands 0.35 s later for a trigger, or after the profile's windup for an
            // RPC blow.
            if (_trigger != null) Character.m_zanim?.SetTrigger(_trigger);
            else NView.InvokeRPC(ZNetView.Everybody, Keys.RpcBlow, (int)p.Blow);
            _hitTarget = t;
            _hitAt = Time.time + (_trigger != null ? .35f : p.Windup);
        }

        /// Lands the pending blow once its windup is over, if the target is still in reach.
        void UpdatePendingHit()
        {
            // The pending state is cleared before the checks, so a blow is used up once even when
            // its target is gone.
            if (_hitAt < 0 || Time.time < _hitAt) return;
            _hitAt = -1f;
            var t = _hitTarget; _hitTarget = null;
            if (t == null || t.IsDead()) return;
            // The landing distance allows 1.1 beyond both radii, more than the 0.5 of the
            // approach. With radii 0.5 and 0.6 the approach stops at 1.6 and the hit still lands
            // up to 2.2.
            if (Utils.DistanceXZ(t.transform.position, transform.position) > Character.GetRadius() + t.GetRadius() + 1.1f) return;

            var p = Profile;
            var hit = new HitData();
            // The damage is pierce or blunt, never both.
            if (p.Pierce) hit.m_damage.m_pierce = p.Damage; else hit.m_damage.m_blunt = p.Damage;
            Vector3 dir = t.transform.position - transform.position; dir.y = 0;
            // When the two are almost on top of each other, the fighter's forward direction stands
            // in for the direction.
            hit.m_dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : transform.forward;
            // The hit point sits 80% of the target's radius back from its centre, toward the
            // attacker.
            hit.m_point = t.GetCenterPoint() - hit.m_dir * t.GetRadius() * .8f;
            // Ram pushes 25 and doubles stagger, Kick pushes 18, every other blow pushes 6.
            hit.m_pushForce = p.Blow == Blow.Ram ? 25f : p.Blow == Blow.Kick ? 18f : 6f;
            hit.m_staggerMultiplier = p.Blow == Blow.Ram ? 2f : 1f;
            // The blow can be dodged and blocked like any ordinary enemy hit.
            hit.m_dodgeable = true;
            hit.m_blockable = true;
            hit.m_hitType = HitData.HitType.EnemyHit;
            hit.SetAttacker(Character);
            t.Damage(hit);
            string k = Utils.GetPrefabName(gameObject);
            // Counted under the plain prefab name, apart from the "(weapon)" key used for weapon
            // attacks.
            Landed.TryGetValue(k, out int n); Landed[k] = n + 1;
        }

        /// <summary>
        /// Runs on every peer. Players have no BrawlAnim, so nothing plays for them.
        /// </summary>
        void RPC_Blow(long sender, int blow)
        { if (Anim != null) Anim.Play((Blow)blow); }

        public Character Character { get; private set; }
        public BaseAI AI { get; private set; }
        public MonsterAI Monster { get; private set; }
        public Humanoid Humanoid { get; private set; }
        public ZNetView NView { get; private set; }
        public BAnim Anim { get; private set; }
        public bool Valid => NView != null && NView.IsValid() && Character != null;
        public bool IsOwner => Valid && NView.IsOwner();
        /// <summary>
        /// Set in Awake when any component's full type name is on ForeignBrains. Such creatures
        /// never get BrawlBrain.
        /// </summary>
        public bool ForeignBrain { get; private set; }

        /// <summary>
        /// For only looks up the component. Ensure adds one when it is missing.
        /// </summary>
        public static Contender For(Character c) => c != null ? c.GetComponent<Contender>() : null;
        public static Contender Ensure(Character c)
        {
            if (c == null) return null;
            var existing = c.GetComponent<Contender>();
            return existing != null ? existing : c.gameObject.AddComponent<Contender>();
        }

        /// <summary>
        /// Monster and Humanoid are casts and stay null when the type does not match. RPCs are
        /// registered only on a valid net view. Experience is applied only on the owner. Only
        /// non-players get a BrawlAnim, so Anim is null on players.
        /// </summary>
        void Awake()
        {
            Character = GetComponent<Character>();
            AI = GetComponent<BaseAI>();
            Monster = AI as MonsterAI;
            Humanoid = Character as Humanoid;
            NView = GetComponent<ZNetView>();
            if (NView != null && NView.IsValid())
            {
                NView.Register<int>(Keys.RpcBlow, RPC_Blow);
                NView.Register<float>(Experience.Rpc, (sender, points) => { if (IsOwner) Experience.Receive(Character, points); });
            }
            foreach (var mb in GetComponents<MonoBehaviour>())
                if (mb != null && ForeignBrains.Contains(mb.GetType().FullName)) ForeignBrain = true;
            if (!(Character is Player)) Anim = gameObject.AddComponent<BAnim>();

            Visual.SideRing.Attach(this);
        }

        /// Cached for the frame and until the desks change.
        Status _status; int _statusFrame = -1, _statusRev = -1;
        /// <summary>
        /// Arena.Of runs at most once a frame, unless Desk.Revision changes within the frame.
        /// </summary>
        public Status Status
        {
            get
            {
                if (_statusFrame != Time.frameCount || _statusRev != Desk.Revision)
                { _statusFrame = Time.frameCount; _statusRev = Desk.Revision; _status = Arena.Of(Character); }
                return _status;
            }
        }

        /// Low on health and put out by its own mod: its brain is off, it is skipped as a
        /// target, or its sleep animation is on.
        bool KnockedOutByOwnMod()
        {
            // Above 15% health it is never counted as knocked out. For example, 20 of 100 hp
            // returns false at once.
            if (Character.GetHealthPercentage() > .15f) return false;
            if (AI != null && !AI.enabled) return true;
            if (Character.m_aiSkipTarget) return true;
            // The animator is looked up only once, even when it is not found.
            if (!_animatorKnown) { _animatorKnown = true; _animator = Character.GetComponentInChildren<Animator>(); }
            return Anim != null && Anim.HasSleep && _animator != null && _animator.GetBool("sleeping");
        }

        Animator _animator; bool _animatorKnown;

        /// Marks this fighter down for the round, tells the field and, unless it died,
        /// credits the foe that brought it down.
        public void MarkDown(Desk d, string why)
        {
            // Only the owner records falls. When the stored round key already matches, the call
            // does nothing, so repeated calls report once per round. "to the death" is told as
            // Killed and earns no credit, and any other reason is told as Down and credits the
            // foe.
            if (!IsOwner || d == null) return;
            var zdo = NView.GetZDO();
            if (zdo.GetInt(Keys.Down, 0) == d.RoundKey) return;
            zdo.Set(Keys.Down, d.RoundKey);
            BattleArenaPlugin.Log.LogInfo(ViewPatches.Plain(Character) + " falls (" + why + ").");
            FightNews.Tell(Character, d, why == "to the death" ? Fall.Killed : Fall.Down);
            if (why != "to the death") CreditFoe(d);
        }

        /// <summary>
        /// Full type names that are compared against every component in Awake.
        /// </summary>
        static readonly string[] ForeignBrains =
            { "CluckFighters.Gameplay.Fighter", "Thrallhold.Gameplay.Thrall" };

        /// <summary>
        /// On the owner, shield containment runs whenever any generator exists. Non-player owners
        /// check every 0.25 s whether their own mod has knocked them out. Player owners run
        /// PlayerTick every 0.5 s, and its exceptions are logged as warnings.
        /// </summary>
        void Update()
        {
            if (!Valid) return;
            if (IsOwner && ShieldNet.Generators.Count > 0)
                ShieldPatches.Contain(Character, Status);
            // A creature its own mod has put down counts as down in the round.
            if (!(Character is Player) && IsOwner)
            {
                _foreignTick -= Time.deltaTime;
                if (_foreignTick <= 0f)
                {
                    _foreignTick = .25f;
                    var s = Status;
                    if (s.What == Standing.Fighting && s.Desk != null && KnockedOutByOwnMod())
                        MarkDown(s.Desk, "out cold by its own mod");
                }
                return;
            }
            // Non-player owners have already returned, so only non-owned characters stop here.
            if (!(Character is Player) || !IsOwner) return;
            _playerTick -= Time.deltaTime;
            if (_playerTick > 0) return;
            _playerTick = .5f;
            try { PlayerTick(); }
            catch (Exception e) { BattleArenaPlugin.Log.LogWarning("Player in arena: " + e.Message); }
        }

        // A player answers to nobody's brain but his own, so this keeps the animation in step
        // with what the round says.
        float _playerTick, _foreignTick;
        /// <summary>
        /// Remembers a down pose or rest emote, so the emote is stopped once when the player stands
        /// again. ShowDown also sets it.
        /// </summary>
        bool _wasDown;

        /// <summary>
        /// While Down, the player rests and is held at 1 hp. On leaving Down, the emote is stopped
        /// once. While Calm, the player is healed when due.
        /// </summary>
        void PlayerTick()
        {
            var p = (Player)Character;
            var s = Status;
            if (s.What == Standing.Down)
            {
                if (!p.InEmote()) p.StartEmote("rest", false);
                if (p.GetHealth() < 1f) p.SetHealth(1f);
                _wasDown = true;
                return;
            }
            if (_wasDown) { _wasDown = false; if (p.InEmote()) p.StopEmote(); }
            if (s.What == Standing.Calm) HealIfDue(s);
        }

        /// Returns true when the creature may keep to its own brain this frame.
        public bool Think(float dt, out bool result)
        {
            // Here result is always true. The return value alone decides whether the creature's
            // own AI runs.
            result = true;
            var s = Status;
            switch (s.What)
            {
                // Calm puts back everything the fight changed and heals when due. After that the
                // creature is driven by CalmBrain, unless it is ridden or held on a leash.
                case Standing.Calm:
                    LeaveFight();
                    WakeIfDown();
                    RestorePatrol();
                    HealIfDue(s);
                    if (HasRider() || LeashHeld()) return true;
                    CalmBrain(dt);
                    return false;
                case Standing.Fighting:
                    WakeIfDown();
                    EnterFight();
                    if (HasRider()) return true;
                    // More than 4 m outside the field, the creature drops its target and runs to
                    // the field centre, to within 2 m.
                    if (s.Desk != null && !s.Desk.InField(transform.position, 4f))
                    { if (Monster != null) Monster.m_targetCreature = null; AI.MoveTo(dt, s.Desk.FieldCenter, 2f, true); return false; }
                    // Brawlers are driven here. Everyone else fights with its own brain, with the
                    // settings EnterFight switched off.
                    if (NeedsBrawl && !ForeignBrain) { BrawlBrain(dt); return false; }
                    return true;
                case Standing.Down:
                    // Down keeps the fight settings suspended while DownBrain holds the body.
                    EnterFight();
                    DownBrain();
                    return false;
                case Standing.Returning:
                    LeaveFight();
                    WakeIfDown();
                    if (HasRider()) return true;
                    WalkHome(dt, s.Entry);
                    return false;
                // Any other standing gives back all settings and control.
                default:
                    LeaveFight();
                    WakeIfDown();
                    RestorePatrol();
                    return true;
            }
        }

        /// The fight has to be able to put someone down. A brain that is free to flee, sleep,
        /// follow or patrol keeps the round going until the time runs out, so those are
        /// suspended for the round and given back afterwards.
        float _fleeLow; GameObject _follow; bool _fleeNotAlerted, _fightReady;
        /// <summary>
        /// Values saved by EnterFight, to be put back by LeaveFight.
        /// </summary>
        bool _afraidFire, _avoidFire, _attackObjects, _fleeUnreachable;

        /// <summary>
        /// _fightReady makes this run once per fight, and only on the owner. Sleep is cleared in
        /// the AI, on the ZDO and on the animator. The patrol point goes on the ZDO with a
        /// HadPatrol flag for RestorePatrol to read.
        /// </summary>
        void EnterFight()
        {
            if (_fightReady || !IsOwner) return;
            _fightReady = true;
            if (Monster != null)
            {
                _fleeLow = Monster.m_fleeIfLowHealth; _fleeNotAlerted = Monster.m_fleeIfNotAlerted;
                _afraidFire = Monster.m_afraidOfFire; _avoidFire = Monster.m_avoidFire;
                _attackObjects = Monster.m_attackPlayerObjects;
                _fleeUnreachable = Monster.m_fleeIfHurtWhenTargetCantBeReached;
                Monster.m_fleeIfLowHealth = 0;
                Monster.m_fleeIfNotAlerted = false;
                Monster.m_afraidOfFire = false;
                Monster.m_avoidFire = false;
                Monster.m_attackPlayerObjects = false;
                Monster.m_fleeIfHurtWhenTargetCantBeReached = false;
                _follow = Monster.GetFollowTarget();
                if (_follow != null) Monster.SetFollowTarget(null);
                if (Monster.m_sleeping) { Monster.m_sleeping = false; NView.GetZDO().Set(ZDOVars.s_sleeping, false);
                    Character.m_zanim?.SetBool("sleeping", false); }
                Monster.m_targetStatic = null;
            }
            if (AI.GetPatrolPoint(out var pp))
            {
                var zd = NView.GetZDO(); zd.Set(Keys.SavedPatrol, pp); zd.Set(Keys.HadPatrol, true);
                AI.ResetPatrolPoint();
            }
            AI.SetAlerted(true);
        }

        void LeaveFight()
        {
            // Undoes EnterFight only if it ran on this component. It restores the values captured
            // then.
            if (!_fightReady || !IsOwner) return;
            _fightReady = false;
            if (Monster != null)
            {
                Monster.m_fleeIfLowHealth = _fleeLow;
                Monster.m_fleeIfNotAlerted = _fleeNotAlerted;
                Monster.m_afraidOfFire = _afraidFire;
                Monster.m_avoidFire = _avoidFire;
                Monster.m_attackPlayerObjects = _attackObjects;
                Monster.m_fleeIfHurtWhenTargetCantBeReached = _fleeUnreachable;
                if (_follow != null) Monster.SetFollowTarget(_follow);
                Monster.m_targetCreature = null;
                Monster.m_targetStatic = null;
            }
            _follow = null;
            RestorePatrol();
            if (AI.IsAlerted()) AI.SetAlerted(false);
        }

        void RestorePatrol()
        {
            // Works once, through the HadPatrol flag. If no point is stored, the current position
            // is used.
            if (!IsOwner || AI == null) return;
            var zd = NView.GetZDO();
            if (!zd.GetBool(Keys.HadPatrol, false)) return;
            zd.Set(Keys.HadPatrol, false);
            AI.SetPatrolPoint(zd.GetVec3(Keys.SavedPatrol, transform.position));
        }

        /// Someone is riding this creature.
        bool HasRider()
        {
            // Counts as ridden when the Tameable reports a rider, or when any player's saddle
            // controls this character.
            var ti = Character.GetComponent<Tameable>();
            if (ti != null && ti.HaveRider()) return true;
            foreach (var p in Player.GetAllPlayers())
                if (p != null && p.IsRiding() && p.GetDoodadController() is Sadle sadle
                        && sadle.GetCharacter() == Character)
                    return true;
            return false;
        }

        /// An animal being led on another mod's leash is left to it between rounds. The leash
        /// is found by name, so that mod stays optional.
        static bool _leashLooked; static PropertyInfo _leashHolds;
        MonoBehaviour _leash; bool _leashFound;
        /// <summary>
        /// The reflection lookup is static and done once. The component lookup is done once per
        /// instance. Any exception while reading the property counts as not held.
        /// </summary>
        bool LeashHeld()
        {
            if (!_leashLooked)
            {
                _leashLooked = true;
                var t = CluckCompat.PluginType("zap.animalleash", "AnimalLeash.Gameplay.Leash");
                _leashHolds = t != null ? AccessTools.Property(t, "Holds") : null;
            }
            if (_leashHolds == null) return false;
            if (!_leashFound) { _leashFound = true; _leash = GetComponent(_leashHolds.DeclaringType) as MonoBehaviour; }
            try { return _leash != null && (bool)_leashHolds.GetValue(_leash); }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// A monster with a follow target keeps following it. Anything else stands still and drops
        /// its alert.
        /// </summary>
        void CalmBrain(float dt)
        {
            if (Monster != null)
            {
                Monster.m_targetCreature = null;
                Monster.m_targetStatic = null;
                var follow = Monster.GetFollowTarget();
                if (follow != null) { Monster.Follow(follow, dt); return; }
            }
            AI.StopMoving();
            if (AI.IsAlerted()) AI.SetAlerted(false);
        }

        void DownBrain()
        {
            if (Monster != null) { Monster.m_targetCreature = null; Monster.m_targetStatic = null; }
            AI.StopMoving();
            // Held at 1 hp so the body stays down rather than dying.
            if (Character.GetHealth() < 1f) Character.SetHealth(1f);
            // ShowDown only acts on a change, so calling it every frame is cheap.
            ShowDown(true);
        }

        void WalkHome(float dt, RosterEntry e)
        {
            var spot = new Vector3(e.HomeX, e.HomeY, e.HomeZ);
            if (Monster != null) { Monster.m_targetCreature = null; Monster.m_targetStatic = null; }
            // Within 1 m horizontally it stops. Otherwise it walks, not runs, to within 0.5 m.
            if (Utils.DistanceXZ(spot, transform.position) < 1f) { AI.StopMoving(); return; }
            AI.MoveTo(dt, spot, .5f, false);
        }

        // ------------------------------------------------ falling down

        /// True while this fighter is in a round, fighting or down.
        public bool HoldsOffFollow
        { get { var s = Status; return s.What == Standing.Fighting || s.What == Standing.Down; } }

        /// Laid out by sparing: kept at 1 hp and shown lying down.
        public void KnockOut(Desk d)
        {
            if (!IsOwner) return;
            // Unlike MarkDown, this sets the down mark even if it is already set for the round;
            // the fall is told and credited once a round all the same.
            bool told = NView.GetZDO().GetInt(Keys.Down, 0) == d.RoundKey;
            NView.GetZDO().Set(Keys.Down, d.RoundKey);
            // Health is set to 1 before the harmful effects are cleared.
            Character.SetHealth(1f);
            // A spared body is not left to burn, freeze or choke to death.
            ClearHarm();
            if (Monster != null) { Monster.m_targetCreature = null; Monster.m_targetStatic = null; }
            AI?.StopMoving();
            if (Character is Player pl) pl.StartEmote("rest", false);
            ShowDown(true);
            if (told) return;
            FightNews.Tell(Character, d, Fall.Down);
            CreditFoe(d);
            BattleArenaPlugin.Log.LogInfo(ViewPatches.Plain(Character) + " falls (spared).");
        }

        /// The last attacker earns experience if it fights on the other side of the same round.
        void CreditFoe(Desk d)
        {
            // Self-inflicted hits earn nothing. The attacker must be fighting at the same desk,
            // and this fighter must be on that desk's roster on the opposite side. The points
            // scale with this fighter's max health times the desk's XP boost.
            var foe = Character.m_lastHit?.GetAttacker();
            if (foe == null || foe == Character) return;
            var fs = Arena.Of(foe);
            var s = Status;
            if (fs.What != Standing.Fighting || fs.Desk != d || !d.TryEntry(NView.GetZDO().m_uid, out var mine)
                || fs.Side == mine.Side) return;
            float points = ArenaXp.ForFoe(Character.GetMaxHealth()) * d.XpBoost;
            Experience.Grant(foe, points);
        }

        /// Shed at the moment of sparing; see KnockOut.
        void ClearHarm()
        {
            var sem = Character.GetSEMan();
            if (sem == null) return;
            // The list is copied so effects can be removed while it is looped over.
            foreach (var se in sem.GetStatusEffects().ToList())
                if (se is SE_Burning || se is SE_Poison || se is SE_Frost || se is SE_Smoke
                    || se.name == "Lightning" || se.name == "Spirit")
                    sem.RemoveStatusEffect(se, true);
        }

        bool _downShown;
        /// <summary>
        /// Acts only on a change of state. Without a sleep animation, only the flags change. When
        /// rising, the wakeup trigger fires if the creature has one.
        /// </summary>
        void ShowDown(bool down)
        {
            if (_downShown == down) return;
            _downShown = down;
            _wasDown = down;
            if (Anim != null && Anim.HasSleep && Character.m_zanim != null)
            {
                Character.m_zanim.SetBool("sleeping", down);
                if (!down && Anim.HasWakeup) Character.m_zanim.SetTrigger("wakeup");
            }
        }

        void WakeIfDown()
        {
            // A down pose this component set is undone first. Otherwise any leftover sleeping flag
            // is cleared.
            if (_downShown) { ShowDown(false); return; }
            if (Anim == null || !Anim.HasSleep || Character.m_animator == null || Character.m_zanim == null) return;
            // A creature its own brain has put to sleep is left to wake by itself.
            if (Monster != null && Monster.m_sleeping) return;
            if (Character.m_animator.GetBool("sleeping")) Character.m_zanim.SetBool("sleeping", false);
        }

        /// Health comes back only between fights, once per round, and never during the
        /// countdown or the fight itself.
        void HealIfDue(Status s)
        {
            // Healing needs the config, a desk, ownership and a roster entry. Keys.Healed holds
            // the last round healed, which limits healing to once a round. For example, 140 of 200
            // hp heals 60.
            if (!Cfg.HealAfterFight.Value || s.Desk == null || !IsOwner) return;
            if (!s.Desk.TryEntry(NView.GetZDO().m_uid, out _)) return;
            if (s.Desk.Phase == Phase.Countdown || s.Desk.Phase == Phase.Fight) return;
            int round = s.Desk.RoundKey;
            var zd = NView.GetZDO();
            if (zd.GetInt(Keys.Healed, 0) == round) return;
            zd.Set(Keys.Healed, round);
            float missing = Character.GetMaxHealth() - Character.GetHealth();
            if (missing > 0f) Character.Heal(missing);
        }

        // ------------------------------------------------ attaching

        /// Once a second, gives a contender to every creature near a desk or a banner.
        public static void Scan()
        {
            // The scan runs at most once a second and skips characters that already have a
            // contender. Desks reach the link range plus 30 m, and banners reach their radius plus
            // 20 m.
            if (Time.time - _scanAt < 1f) return;
            _scanAt = Time.time;
            if (Desk.All.Count == 0 && Banner.All.Count == 0) return;
            float range = Cfg.LinkRange.Value + 30f;
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c.GetComponent<Contender>() != null) continue;
                var p = c.transform.position;
                bool near = false;
                foreach (var d in Desk.All)
                    if (d != null && Vector3.Distance(d.transform.position, p) < range) { near = true; break; }
                if (!near)
                    foreach (var b in Banner.All)
                        if (b != null && Vector3.Distance(b.transform.position, p) < b.Radius + 20f) { near = true; break; }
                if (near) Ensure(c);
            }
        }
        static float _scanAt;

        /// Blows landed, counted per prefab.
        internal static readonly Dictionary<string, int> Landed = new Dictionary<string, int>();
    }
}
