// Stand-in for the game's creature brains, run on the owner each frame: BaseAI moves toward its
// goal and turns to what it looks at; MonsterAI finds its enemy, closes in and strikes; AnimalAI
// shies from enemies; a tame follows its follow target.
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public sealed class StaticTarget : MonoBehaviour { }

public class BaseAI : MonoBehaviour
{
    public Character m_character;
    public ZNetView m_nview;
    public bool m_afraidOfFire, m_avoidFire;
    public float m_viewRange = 30f;
    bool _alerted, _patrol;
    Vector3 _patrolPoint;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    void FixedUpdate()
    {
        if (m_character == null || m_character.IsDead() || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        UpdateAI(Time.fixedDeltaTime);
    }

    /// <summary>The part every brain shares; the kinds of brain add their own deliberation.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool UpdateAI(float dt)
    {
        if (m_character == null || m_character.IsDead()) return false;
        if (_alerted && m_character.GetHealthPercentage() >= 1f && Random.value < dt * 0.02f) _alerted = false;
        return true;
    }

    public bool IsAlerted() => _alerted;
    public void SetAlerted(bool alert) => _alerted = alert;
    public bool GetPatrolPoint(out Vector3 point) { point = _patrolPoint; return _patrol; }
    public void SetPatrolPoint(Vector3 point) { _patrol = true; _patrolPoint = point; }
    public void ResetPatrolPoint() => _patrol = false;

    public void StopMoving() { m_character.MoveDir = Vector3.zero; }

    public void MoveTowards(Vector3 dir, bool run)
    {
        dir.y = 0f;
        m_character.MoveDir = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.zero;
        m_character.Run = run;
        m_character.LookPoint = null;
    }

    /// <summary>Heads for the point; true once within the distance.</summary>
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        var to = point - transform.position; to.y = 0f;
        if (to.magnitude <= Mathf.Max(dist, 0.5f)) { StopMoving(); return true; }
        MoveTowards(to, run);
        return false;
    }

    public void LookAt(Vector3 point) => m_character.LookPoint = point;

    public bool IsLookingAt(Vector3 point, float minAngle, bool inverted = false)
    {
        var to = point - transform.position; to.y = 0f;
        if (to.sqrMagnitude < 1e-4f) return true;
        var fwd = transform.forward; fwd.y = 0f;
        float angle = Mathf.Abs(Mathf.DeltaAngle(Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg));
        return inverted ? angle > 180f - minAngle : angle <= minAngle;
    }

    public void Follow(GameObject go, float dt)
    {
        float d = Utils.DistanceXZ(go.transform.position, transform.position);
        if (d > 3f) MoveTo(dt, go.transform.position, 3f, d > 10f);
        else StopMoving();
    }

    /// <summary>The nearest living enemy in view.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Character FindEnemy()
    {
        Character best = null;
        float bestD = m_viewRange;
        foreach (var c in Character.GetAllCharacters())
        {
            if (c == null || c == m_character || c.IsDead() || !IsEnemy(m_character, c)) continue;
            if (c is Player p && (p.InGhostMode() || p.InDebugFlyMode())) continue;
            float d = Vector3.Distance(c.transform.position, transform.position);
            if (d < bestD) { bestD = d; best = c; }
        }
        return best;
    }

    /// <summary>Players and their tames against the monsters; animals shy from players; players fight players with PvP on.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        if (a is Player pa && b is Player pb) return pa.IsPVPEnabled() && pb.IsPVPEnabled();
        bool friendA = Friend(a), friendB = Friend(b);
        if (friendA && friendB) return false;
        if (friendA != friendB)
        {
            var wild = friendA ? b : a;
            var friend = friendA ? a : b;
            return wild.m_faction != Character.Faction.AnimalsVeg || friend.IsPlayer();
        }
        return false;
    }

    static bool Friend(Character c) => c.IsPlayer() || c.IsTamed() || c.m_faction == Character.Faction.PlayerSpawned;

    internal virtual void OnDamaged(Character attacker) { if (attacker != null) SetAlerted(true); }
}

public sealed class MonsterAI : BaseAI
{
    public Character m_targetCreature;
    public StaticTarget m_targetStatic;
    public bool m_sleeping, m_attackPlayerObjects = true, m_avoidLand, m_fleeIfNotAlerted, m_fleeIfHurtWhenTargetCantBeReached = true;
    public float m_fleeIfLowHealth;
    GameObject _follow;
    float _search;

    public GameObject GetFollowTarget() => _follow;
    public void SetFollowTarget(GameObject go) => _follow = go;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        if (m_sleeping)
        {
            var near = FindEnemy();
            if (near == null || Vector3.Distance(near.transform.position, transform.position) > 5f) return true;
            m_sleeping = false;
        }
        _search -= dt;
        if (m_targetCreature != null && (m_targetCreature.IsDead() || !IsEnemy(m_character, m_targetCreature))) m_targetCreature = null;
        if (m_targetCreature == null || _search <= 0f)
        {
            _search = 1f;
            var found = FindEnemy();
            if (found != null) m_targetCreature = found;
        }
        var target = m_targetCreature;
        if (target != null)
        {
            SetAlerted(true);
            if (m_fleeIfLowHealth > 0f && m_character.GetHealthPercentage() < m_fleeIfLowHealth)
            {
                MoveTowards(transform.position - target.transform.position, true);
                return true;
            }
            var weapon = (m_character as Humanoid)?.GetCurrentWeapon();
            float range = (weapon != null ? weapon.m_shared.m_aiAttackRange : 1.5f) + target.GetRadius();
            if (Utils.DistanceXZ(target.transform.position, transform.position) > range)
            {
                MoveTo(dt, target.transform.position, 0f, true);
                return true;
            }
            StopMoving();
            LookAt(target.GetCenterPoint());
            if (IsLookingAt(target.transform.position, 30f)) (m_character as Humanoid)?.StartAttack(target, false);
            return true;
        }
        if (_follow != null) { Follow(_follow, dt); return true; }
        if (GetPatrolPoint(out var pp) && Utils.DistanceXZ(pp, transform.position) > 2f) { MoveTo(dt, pp, 1f, false); return true; }
        StopMoving();
        return true;
    }

    internal override void OnDamaged(Character attacker)
    {
        base.OnDamaged(attacker);
        if (attacker != null && m_targetCreature == null && IsEnemy(m_character, attacker)) m_targetCreature = attacker;
    }
}

public sealed class AnimalAI : BaseAI
{
    Character _fleeFrom;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        var enemy = FindEnemy();
        if (enemy != null && Vector3.Distance(enemy.transform.position, transform.position) < (IsAlerted() ? 20f : 8f)) _fleeFrom = enemy;
        else if (_fleeFrom != null && (_fleeFrom.IsDead() || Vector3.Distance(_fleeFrom.transform.position, transform.position) > 25f)) _fleeFrom = null;
        if (_fleeFrom != null)
        {
            SetAlerted(true);
            MoveTowards(transform.position - _fleeFrom.transform.position, true);
            return true;
        }
        if (GetPatrolPoint(out var pp) && Utils.DistanceXZ(pp, transform.position) > 2f) { MoveTo(dt, pp, 1f, false); return true; }
        StopMoving();
        return true;
    }

    internal override void OnDamaged(Character attacker) { base.OnDamaged(attacker); if (attacker != null) _fleeFrom = attacker; }
}
