using BattleArena.Core;
using BattleArena.Gameplay;
using UnityEngine;

namespace BattleArena.Visual
{
    // Blow flourishes and a ragdoll-less faint: the Visual child gets pitched and dropped when a
    // fighter goes down. Fighters with their own 'sleeping' animator parameter (HasSleep) are left
    // to it; everyone else falls over sideways.
    public sealed class BrawlAnim : MonoBehaviour
    {
        /// <summary>
        /// Starting far in the past keeps the blow clock outside 0..1 until Play is first called.
        /// </summary>
        private float _start = -99f;
        private float _height = 1f;
        private float _radius = 0.5f;
        private Contender _contender;
        private Transform _visual;
        private Transform _head;
        private Transform _neck;
        // The animator rewrites the pose every frame, so the blow/faint offsets are re-applied
        // after it in LateUpdate rather than written straight to the transforms in Play().
        // The base rotations are rebased only while the animator has changed them.
        private Vector3 _visualPos;
        private Quaternion _visualRot;
        private Quaternion _headBase;
        private Quaternion _headSet;
        private Quaternion _neckBase;
        private Quaternion _neckSet;
        private Blow _blow;
        private float _lie;
        private bool _touched;

        public bool HasSleep { get; private set; }
        public bool HasWakeup { get; private set; }

        private void Start()
        {
            _contender = GetComponent<Contender>();
            var anim = GetComponentInChildren<Animator>();
            if (anim != null && anim.runtimeAnimatorController != null)
            {
                foreach (var p in anim.parameters)
                {
                    if (p.name == "sleeping" && p.type == AnimatorControllerParameterType.Bool)
                    {
                        HasSleep = true;
                    }
                    if (p.name == "wakeup")
                    {
                        HasWakeup = true;
                    }
                }
            }
            _visual = transform.Find("Visual");
            // With no child named "Visual", the animator's own object is posed, but never the
            // root, which would move the whole character.
            if (_visual == null && anim != null && anim.transform != transform)
            {
                _visual = anim.transform;
            }
            if (_visual != null)
            {
                _visualPos = _visual.localPosition;
                _visualRot = _visual.localRotation;
            }
            foreach (var t in GetComponentsInChildren<Transform>(true))
            {
                var n = t.name.ToLowerInvariant();
                // Only the first match is kept, so a later bone with the same name never replaces
                // it.
                if (_head == null && (n == "head" || n.EndsWith(":head") || n == "def-head"))
                {
                    _head = t;
                }
                if (_neck == null && (n.StartsWith("neck") || n.EndsWith(":neck")))
                {
                    _neck = t;
                }
            }
            if (_head != null)
            {
                _headBase = _headSet = _head.localRotation;
            }
            if (_neck != null)
            {
                _neckBase = _neckSet = _neck.localRotation;
            }
            // Height/radius are read once here.
            var ch = GetComponent<Character>();
            if (ch != null)
            {
                // The floors keep the offsets from collapsing to nothing on a character that
                // reports a tiny or zero size.
                _height = Mathf.Max(0.3f, ch.GetHeight());
                _radius = Mathf.Max(0.2f, ch.GetRadius());
            }
        }

        public void Play(Blow b)
        {
            _blow = b;
            _start = Time.time;
        }

        private static float Duration(Blow b)
        {
            switch (b)
            {
                case Blow.Bite: return 0.45f;
                case Blow.Kick: return 0.6f;
                case Blow.Peck: return 0.35f;
                default: return 0.7f;
            }
        }

        /// <summary>
        /// Rises from 0 to 1 until peak, then falls back to 0 at u = 1, and is 0 outside that
        /// range; with peak 0.5 and u 0.25, SmoothStep(0,1,0.5) gives 0.5.
        /// </summary>
        private static float Bump(float u, float peak)
        {
            if (u <= 0f || u >= 1f)
            {
                return 0f;
            }
            return u < peak
                ? Mathf.SmoothStep(0f, 1f, u / peak)
                : Mathf.SmoothStep(1f, 0f, (u - peak) / (1f - peak));
        }

        private void LateUpdate()
        {
            if (_contender == null || _visual == null)
            {
                return;
            }
            // While a blow plays, or once a fighter is down, the visual is re-posed after the
            // animator; when neither holds, the animator drives and this only tracks its pose
            // as the new base.
            var u = (Time.time - _start) / Duration(_blow);
            var downSideways = _contender.Status.What == Standing.Down && !HasSleep;
            var touching = u >= 0f && u < 1f || downSideways || _lie > 0f;
            // Once a blow and a faint have both ended, one more pass runs with _touched still set
            // so the bones and visual are put back to their bases, and after that it stops.
            if (!touching && !_touched)
            {
                return;
            }
            _touched = touching;
            if (_head != null)
            {
                // A gap above 0.01 degrees from the value left last frame means the animator wrote
                // a new pose, which becomes the new base; otherwise the old base is restored so
                // snaps never pile up.
                if (Quaternion.Angle(_head.localRotation, _headSet) > 0.01f)
                {
                    _headBase = _head.localRotation; // the animator rewrote it this frame
                }
                _head.localRotation = _headBase;
            }
            if (_neck != null)
            {
                if (Quaternion.Angle(_neck.localRotation, _neckSet) > 0.01f)
                {
                    _neckBase = _neck.localRotation;
                }
                _neck.localRotation = _neckBase;
            }
            var t = (Time.time - _start) / Duration(_blow);
            var fwd = 0f;
            var pitch = 0f; // around local right
            var snap = 0f;  // head snap around the fighter's right axis
            var hop = 0f;   // vertical hop for the kick
            if (t >= 0f && t < 1f)
            {
                switch (_blow)
                {
                    case Blow.Ram:
                        fwd = 0.45f * Bump(t, 0.55f);
                        pitch = 10f * Bump(t, 0.5f);
                        snap = 40f * Bump(t, 0.45f);
                        break;
                    case Blow.Peck:
                        fwd = 0.12f * Bump(t, 0.45f);
                        pitch = 14f * Bump(t, 0.45f);
                        snap = 55f * Bump(t, 0.4f);
                        break;
                    case Blow.Kick:
                        hop = 0.35f * Mathf.Sin(Mathf.PI * t);
                        pitch = -25f * Bump(t, 0.5f) + 20f * Bump(t, 0.8f);
                        fwd = 0.15f * Bump(t, 0.6f);
                        break;
                    case Blow.Bite:
                        fwd = 0.25f * Bump(t, 0.5f);
                        snap = -20f * Bump(t, 0.25f) + 30f * Bump(t, 0.55f);
                        break;
                }
            }
            var down = _contender.Status.What == Standing.Down && !HasSleep;
            // The faint blends in at 2.5 per second, so a full fall or getting up takes 0.4
            // seconds.
            _lie = Mathf.MoveTowards(_lie, down ? 1f : 0f, Time.deltaTime * 2.5f);
            // Offsets are divided by the root's scale, so a fighter scaled to 2 still moves the
            // same world distance; the floor avoids dividing by zero.
            var up = Mathf.Max(0.01f, transform.localScale.y);
            // For a Ram at its peak on a radius 0.5 fighter, the visual moves 0.45 * 0.5 * 2 =
            // 0.45 forward.
            var localOffset = Vector3.forward * fwd * _radius * 2f + Vector3.up * hop * _height * 0.4f;
            _visual.localPosition = _visualPos + (localOffset + Vector3.down * _lie * _radius * 0.5f) / up;
            // At _lie = 1 the visual is rolled 82 degrees on its forward axis and dropped by half
            // the radius, so the fighter lies on its side.
            _visual.localRotation = _visualRot * Quaternion.Euler(pitch, 0f, 82f * _lie);
            if (snap != 0f)
            {
                // The snap is applied in world space after the base is restored, about the
                // fighter's right axis, so it follows the facing whatever the bone's own axes are.
                var axis = transform.right;
                var bone = _neck != null ? _neck : _head;
                if (bone != null)
                {
                    // The head sits on the neck, so the snap is split between the two bones.
                    bone.rotation = Quaternion.AngleAxis(snap * (_neck != null ? 0.6f : 1f), axis) * bone.rotation;
                }
                if (_neck != null && _head != null)
                {
                    _head.rotation = Quaternion.AngleAxis(snap * 0.4f, axis) * _head.rotation;
                }
            }
            // Remember the rotations as left, so the next frame can tell whether the animator
            // rewrote them.
            if (_head != null)
            {
                _headSet = _head.localRotation;
            }
            if (_neck != null)
            {
                _neckSet = _neck.localRotation;
            }
        }
    }
}
