// Stand-in for the Cluck Fighters mod (plugin zap.cluckfighters): its fighting hen,
// CF_CluckFighter, whose own brain (Fighter) picks her foe by her mod's rule, the nearest other
// cluck fighter in view, closes in and pecks it, now and then in a dive, and counts her experience.
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace Mods.CluckFighters
{
    [BepInPlugin("zap.cluckfighters", "Cluck Fighters", "1.0.0")]
    public sealed class CluckFightersPlugin : BaseUnityPlugin
    {
        void Awake()
        {
            var hen = ModPrefabs.Copy("Hen", "CF_CluckFighter");
            var ch = hen.GetComponent<Character>();
            ch.m_name = "Cluck fighter";
            ch.m_health = 40f;
            // Her brain is her own: the animal's shyness goes, a plain BaseAI moves her.
            Object.DestroyImmediate(hen.GetComponent<AnimalAI>());
            hen.AddComponent<BaseAI>();
            hen.AddComponent<global::CluckFighters.Gameplay.Fighter>();
        }
    }
}

namespace CluckFighters.Gameplay
{
    /// <summary>A cluck fighter's own brain, run each frame on the owner.</summary>
    public sealed class Fighter : MonoBehaviour
    {
        const float Reach = 1.2f, Interval = 1f, PeckDamage = 6f, DiveSeconds = 0.5f;
        static readonly int XpKey = "cf_xp".GetStableHashCode();
        Character _me;
        BaseAI _ai;
        ZNetView _nview;
        float _nextStrike;
        int _strikes;
        /// <summary>When the dive under way began, below zero when there is none.</summary>
        float _diveStart = -1f;
        Character _diveAt;

        void Awake() { _me = GetComponent<Character>(); _ai = GetComponent<BaseAI>(); _nview = GetComponent<ZNetView>(); }

        void FixedUpdate()
        {
            if (_me == null || _me.IsDead() || _nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
            Think(Time.fixedDeltaTime);
        }

        /// <summary>A dive under way first; otherwise the nearest other cluck fighter in view, hen against hen, or stand.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Think(float dt)
        {
            if (_diveStart >= 0f) { DiveUpdate(); return true; }
            Character foe = null;
            float best = _ai.m_viewRange;
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == _me || c.IsDead() || c.GetComponent<Fighter>() == null) continue;
                float d = Vector3.Distance(c.transform.position, transform.position);
                if (d < best) { best = d; foe = c; }
            }
            if (foe != null) Combat(dt, foe, false);
            else _ai.StopMoving();
            return true;
        }

        /// <summary>Closes in on the target and pecks it; every third strike is a dive at it.</summary>
        public void Combat(float dt, Character target, bool arena)
        {
            if (target == null) return;
            if (Utils.DistanceXZ(target.transform.position, transform.position) > Reach + target.GetRadius())
            {
                _ai.MoveTo(dt, target.transform.position, Reach, true);
                return;
            }
            _ai.StopMoving();
            _ai.LookAt(target.GetCenterPoint());
            if (Time.time < _nextStrike) return;
            _nextStrike = Time.time + Interval;
            if (++_strikes % 3 == 0) { _diveStart = Time.time; _diveAt = target; }
            else Peck(target, PeckDamage);
        }

        /// <summary>She flies at her foe and, at the dive's end, lands a double peck if it is still in reach.</summary>
        public void DiveUpdate()
        {
            if (_diveAt != null && Time.time - _diveStart < DiveSeconds)
            {
                _ai.MoveTowards(_diveAt.transform.position - transform.position, true);
                return;
            }
            if (_diveAt != null && !_diveAt.IsDead() && Utils.DistanceXZ(_diveAt.transform.position, transform.position) <= Reach + _diveAt.GetRadius() + 1f)
                Peck(_diveAt, 2f * PeckDamage);
            _diveStart = -1f;
            _diveAt = null;
        }

        void Peck(Character target, float damage)
        {
            var hit = new HitData
            {
                m_damage = new HitData.DamageTypes { m_pierce = damage }, m_point = target.GetCenterPoint(),
                m_dir = (target.transform.position - transform.position).normalized, m_hitType = HitData.HitType.EnemyHit
            };
            hit.SetAttacker(_me);
            target.Damage(hit);
        }

        /// <summary>Her mod's experience, counted in the creature's ZDO.</summary>
        public void AddXp(float xp) => global::Mods.ModXp.Add(_nview, XpKey, xp);
    }
}
