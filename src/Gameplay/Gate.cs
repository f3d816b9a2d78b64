using BattleArena.Core;
using BattleArena.Visual;
using UnityEngine;
namespace BattleArena.Gameplay
{
    /// <summary>
    /// The door between the passageway and the field. The frame is stone and never moves;
    /// what opens is the grid lifting through the frame, or the two wings swinging aside.
    /// 
    /// The gates open and shut with the phase of the nearest desk's fight.
    /// </summary>
    public class Gate : MonoBehaviour, Hoverable
    {
        public PieceInfo Info;

        private const float GridSeconds = 4f;
        private const float WingSeconds = 3f;

        private ZNetView _nview;
        private Transform _grid, _wingL, _wingR;
        private Vector3 _gridBase;
        private float _open;                 // 0 shut .. 1 open
        private bool _wasMoving;
        /// <summary>
        /// Starting at -9 makes the first read of Desk and Room search at once.
        /// </summary>
        private float _deskAt = -9f, _roomAt = -9f;
        private Desk _desk;
        private Banner _room;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            if (Info == null) Info = ArenaPieces.Get(Utils.GetPrefabName(gameObject));
            _grid = FindDeep(transform, "ba_grid");
            _wingL = FindDeep(transform, "ba_wing_l");
            _wingR = FindDeep(transform, "ba_wing_r");
            if (_grid != null) _gridBase = _grid.localPosition;
        }

        private static Transform FindDeep(Transform t, string name)
        {
            foreach (var c in t.GetComponentsInChildren<Transform>(true))
                if (c.name == name) return c;
            return null;
        }

        /// <summary>
        /// Re-found now and then, because a gate is sometimes placed before its desk and
        /// a desk can be cut down.
        /// </summary>
        public Desk Desk
        {
            get
            {
                // A cached desk is kept for at most 2 s, or less if it stops being valid.
                if (Time.time - _deskAt > 2f || (_desk != null && !_desk.Valid))
                {
                    _deskAt = Time.time;
                    _desk = Desk.Nearest(transform.position);
                }
                return _desk;
            }
        }

        /// <summary>
        /// Which chamber, if any, is between the gate and the field.
        /// </summary>
        public Banner Room
        {
            get
            {
                if (Time.time - _roomAt > 2f || (_room != null && !_room.Valid))
                {
                    _roomAt = Time.time;
                    // The search reach grows with the gate, e.g. 3 + 8 * 0.25 = 5 m for a gate 8
                    // wide.
                    _room = Banner.EdgeNear(transform.position, 3f + (Info != null ? Info.Width * 0.25f : 0f));
                }
                return _room;
            }
        }

        /// <summary>
        /// Whether the gate is meant to be up: shut in the countdown, open in a fight and its result
        /// unless its chamber is shut, and otherwise as the referee has set it by hand.
        /// </summary>
        public bool ShouldOpen
        {
            get
            {
                var d = Desk;
                if (d == null) return false;
                switch (d.Phase)
                {
                    case Phase.Countdown: return false;
                    case Phase.Fight:
                    case Phase.Result:
                    {
                        var room = Room;
                        // With no chamber, a fight simply opens the gate, and a chamber shut on
                        // the desk keeps it down.
                        return room == null || !d.IsShut(room.Key);
                    }
                    default:
                        return d.GatesOpenByHand;
                }
            }
        }

        private void Update()
        {
            if (_nview == null || !_nview.IsValid() || Info == null) return;

            // Runs on every client, not just the owner: the gate looks the same to all,
            // and a join late to a fight walks into one already open.
            float target = ShouldOpen ? 1f : 0f;
            // A full swing takes 4 s for a grid and 3 s for wings, e.g. a grid moves 0.25 of the
            // way per second.
            float speed = 1f / (Info.Style == GateStyle.Portcullis ? GridSeconds : WingSeconds);
            float before = _open;
            _open = Mathf.MoveTowards(_open, target, speed * Time.deltaTime);
            bool moving = _open != before;
            // The sound plays once at the start of a movement, as opening when the target is open.
            if (moving && !_wasMoving) Sfx.Gate(transform.position, Info.Style, target > 0.5f);
            // Once, when it has finished either way: the ground it did not stand on until
            // now, and the ground it no longer does.
            if (!moving && _wasMoving)
                RebuildPaths(transform.position, Mathf.Max(Info.Width, Info.Height) + 6f);
            _wasMoving = moving;
            // A resting gate is re-posed only every 30th frame, which still catches a late first
            // placement.
            if (!moving && Time.frameCount % 30 != 0) return;

            float e = Mathf.SmoothStep(0f, 1f, _open);
            if (_grid != null)
                _grid.localPosition = _gridBase + Vector3.up * (Info.Height + 0.1f) * e;
            if (_wingL != null) _wingL.localRotation = Quaternion.Euler(0f, -100f * e, 0f);
            if (_wingR != null) _wingR.localRotation = Quaternion.Euler(0f, 100f * e, 0f);
        }

        /// <summary>
        /// Rebuild the paths where a gate has opened or shut.
        /// </summary>
        /// <remarks>
        /// A shut gate blocks the paths where it stands. So when it moves they are rebuilt -
        /// once, when it has finished one way or the other, and only over the tiles near it.
        /// </remarks>
        public static void RebuildPaths(Vector3 at, float radius)
        {
            var pf = Pathfinding.instance;
            if (pf == null) return;
            try
            {
                foreach (var t in pf.m_tiles.Values)
                    if (t != null && Utils.DistanceXZ(t.m_center, at) < radius + 40f)
                        t.m_buildTime = -1000f;
            }
            catch (System.Exception e)
            {
                BattleArenaPlugin.Log.LogWarning("Paths through the gate: " + e.Message);
            }
        }

        public string GetHoverName() => Lang.T(Info != null ? Info.Prefab : "ba_gate_s");

        public float GetHoverOffset() => 0f;

        public string GetHoverText()
        {
            var d = Desk;
            string bar = Lang.T(ShouldOpen ? "ba_gate_open" : "ba_gate_shut");
            string hover = GetHoverName() + "\n" +
                (d == null ? "<color=#e08060>" + Lang.T("ba_gate_nodesk", Cfg.LinkRange.Value.ToString("0")) + "</color>" : bar);

            var room = d != null ? Room : null;
            if (room != null && room.Lone)
                hover += "\n<size=85%>" + Lang.T(d.IsShut(room.Key) ? "ba_gate_chamber_shut" : "ba_gate_chamber") + "</size>";

            return hover;
        }
    }
}
