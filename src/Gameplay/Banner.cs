/*
 * Banner pieces define rooms: a vertical cylinder around each piece, either a coloured banner room
 * or a lone chamber. Every loaded banner with a network object joins the static All list, which
 * the static lookups (RoomAt, EdgeNear) scan. Colour and radius live on the piece's shared network
 * object, so every client reads the same values. A player's Interact works out the next colour or
 * radius and sends it by RPC; only the owner writes it. The linked desk is re-found by nearest
 * position and cached.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BattleArena.Gameplay
{
    /// <summary>
    /// A banner marks a coloured room near a desk; a chamber is a lone, colourless room.
    /// Colour and room radius are kept on the piece and changed by interacting.
    /// </summary>
    public class Banner : MonoBehaviour, Hoverable, Interactable
    {
        public const float RoomHeight = 8f;
        public const float ChamberRadius = 3f;

        /// <summary>
        /// Holds only pieces whose Awake found a network object; OnDestroy removes them. Its order
        /// decides which room RoomAt returns when rooms overlap.
        /// </summary>
        public static readonly List<Banner> All = new List<Banner>();
        /// <summary>
        /// Radius steps a banner cycles through with alt-use, smallest to largest; Interact relies
        /// on the ascending order.
        /// </summary>
        public static readonly float[] Radii = { 2f, 3f, 4f, 5f, 6f, 8f, 10f, 12f, 16f };
        public static readonly float[] ChamberRadii = { 1.5f, 2f, 2.5f, 3f, 4f, 5f, 6f, 8f };

        public ZNetView NView { get; private set; }
        public bool Valid { get { return NView != null && NView.IsValid(); } }

        /// <summary>Whether this piece is a lone chamber rather than a coloured banner.</summary>
        public bool Lone { get; private set; }

        public int Color
        {
            get
            {
                if (!Valid) return 0;
                // A stored colour outside 0..Colors-1 is clamped, and an invalid piece reads as
                // colour 0.
                return Mathf.Clamp(NView.GetZDO().GetInt(Keys.Color, 0), 0, Core.Sides.Colors - 1);
            }
        }

        public float Radius
        {
            get
            {
                if (!Valid) return DefaultRadius;
                return NView.GetZDO().GetFloat(Keys.RoomRadius, DefaultRadius);
            }
        }

        /// <summary>
        /// A chamber falls back to 3 units; a banner falls back to the configured default room
        /// radius.
        /// </summary>
        float DefaultRadius { get { return Lone ? ChamberRadius : Cfg.DefaultRoomRadius.Value; } }

        public string Key { get { return Valid ? NView.GetZDO().m_uid.ToString() : ""; } }

        /// <summary>
        /// Starting at -9 makes the first read look up a desk at once, because Time.time - (-9) is
        /// always above the 2-second limit.
        /// </summary>
        private float _deskAt = -9f;
        Desk _desk;
        public Desk Desk
        {
            get
            {
                // The nearest desk is looked up again every 2 seconds, or sooner if the cached
                // desk has become invalid. A destroyed desk that reads as null is kept until the 2
                // seconds have passed.
                if (Time.time - _deskAt > 2f || (_desk != null && !_desk.Valid))
                {
                    _deskAt = Time.time;
                    _desk = Desk.Nearest(transform.position);
                }
                return _desk;
            }
        }

        void Awake()
        {
            NView = GetComponent<ZNetView>();
            if (NView == null || NView.GetZDO() == null) return;
            Lone = Core.ArenaPieces.Get(Utils.GetPrefabName(gameObject))?.Kind == Core.PieceKind.Chamber;
            NView.Register<int, float>(Keys.RpcBannerSet, RPC_Set);

            ZDO z = NView.GetZDO();
            // Only the owner writes defaults, so peers loading the same piece do not race. A
            // chamber with no stored radius, or a radius of zero or less, gets 3.
            if (NView.IsOwner() && Lone && z.GetFloat(Keys.RoomRadius, 0f) <= 0f)
                z.Set(Keys.RoomRadius, ChamberRadius);

            // a new banner takes the first colour not used by banners nearby
            if (NView.IsOwner() && !Lone && z.GetInt(Keys.Color, -1) < 0)
            {
                // Only coloured banners within twice the link range count. Chambers are skipped
                // because they have no colour.
                HashSet<int> used = new HashSet<int>();
                foreach (Banner b in All)
                    if (b != null && b.Valid && !b.Lone &&
                        Vector3.Distance(b.transform.position, transform.position) < Cfg.LinkRange.Value * 2f)
                        used.Add(b.Color);
                int c = 0;
                while (used.Contains(c) && c < Core.Sides.Colors - 1) c++;
                z.Set(Keys.Color, c, false);
                z.Set(Keys.RoomRadius, Cfg.DefaultRoomRadius.Value);
            }
            All.Add(this);
        }
        void OnDestroy() { All.Remove(this); }

        public bool Contains(Vector3 p)
        {
            Vector3 at = transform.position;
            // The room is a cylinder: a horizontal distance up to the radius, and a height
            // strictly within 8 units above or below the piece.
            return Utils.DistanceXZ(p, at) <= Radius && p.y > at.y - RoomHeight && p.y < at.y + RoomHeight;
        }

        /// <summary>The first room that holds this point, or null.</summary>
        public static Banner RoomAt(Vector3 p)
        {
            // The first match in list order wins, so a point inside two overlapping rooms belongs
            // to the banner that registered first.
            foreach (Banner b in All)
                if (b != null && b.Valid && b.Contains(p)) return b;
            return null;
        }

        /// <summary>The banner whose room edge lies closest to this point, within <paramref name="reach"/>.</summary>
        public static Banner EdgeNear(Vector3 p, float reach)
        {
            Banner best = null; float bestD = float.MaxValue;
            foreach (Banner b in All)
            {
                if (b == null || !b.Valid || Mathf.Abs(p.y - b.transform.position.y) > RoomHeight) continue;
                // The distance is to the room's edge, not to its centre. With a radius of 5,
                // points 7 and 3 units away both score 2, one outside and one inside.
                float d = Mathf.Abs(Utils.DistanceXZ(p, b.transform.position) - b.Radius);
                if (d <= reach && d < bestD) { bestD = d; best = b; }
            }
            return best;
        }

        public string GetHoverName() { return Lang.T(Lone ? "ba_chamber" : "ba_banner"); }
        public float GetHoverOffset() { return 0f; }

        public string GetHoverText()
        {
            if (!Valid) return "";
            Desk d = Desk;
            string noDesk = d == null
                ? "\n<color=#e08060>" + Lang.T("ba_banner_nodesk", Cfg.LinkRange.Value.ToString("0")) + "</color>"
                : "";

            if (Lone)
            {
                string s = Lang.T("ba_chamber") + "\n" + Lang.T("ba_chamber_room", Radius.ToString("0.#"))
                         + "\n<size=85%>" + Lang.T("ba_chamber_rule") + "</size>" + noDesk;
                if (d != null && d.IsShut(Key))
                    s += "\n<color=#e08060>" + Lang.T("ba_chamber_shut") + "</color>";
                if (d == null || !d.Running)
                    s += "\n[<color=yellow><b>$KEY_Use</b></color>] " + Lang.T("ba_key_roomsize");
                return Localization.instance.Localize(s);
            }

            string colour = "<color=" + Desk.Hex(Color) + ">" + Lang.T("ba_color_" + Desk.ColorKeys[Color]) + "</color>";
            string text = Lang.T("ba_banner") + " · " + colour + "\n" + Lang.T("ba_banner_room", Radius.ToString("0")) + noDesk;
            if (d == null || !d.Running)
            {
                text += "\n[<color=yellow><b>$KEY_Use</b></color>] " + Lang.T("ba_key_colour");
                text += "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] " + Lang.T("ba_key_roomsize");
            }
            return Localization.instance.Localize(text);
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || !(user is Player) || !Valid) return false;
            // A failed ward access check still returns true, so the use counts as handled and
            // nothing changes.
            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false)) return true;
            Desk d = Desk;
            if (d != null && d.Running)
            {
                user.Message(MessageHud.MessageType.Center, Lang.T("ba_msg_running"));
                return true;
            }

            int colour = Color;
            float radius = Radius;
            if (alt || Lone)
            {
                // step to the next larger radius, wrapping to the smallest
                float[] steps = Lone ? ChamberRadii : Radii;
                // Takes the first step above the current radius. A radius of 5 goes to 6, and an
                // off-table 7 goes to 8. Above the largest step (16, or 8 for chambers), FindIndex
                // returns -1 and the radius wraps to the first step.
                int i = Array.FindIndex(steps, delegate(float r) { return r > radius + 0.01f; });
                radius = i < 0 ? steps[0] : steps[i];
            }
            else
            {
                colour = (colour + 1) % Core.Sides.Colors;
            }
            // The new values go through the RPC, not straight into the network object, so the
            // owner does the write.
            NView.InvokeRPC(Keys.RpcBannerSet, colour, radius);
            return true;
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        void RPC_Set(long sender, int colour, float radius)
        {
            if (!NView.IsOwner()) return;
            // Clamps again on arrival, so colours stay in 0..Colors-1 and radii in 1..20 whatever
            // the sender sends.
            NView.GetZDO().Set(Keys.Color, Mathf.Clamp(colour, 0, Core.Sides.Colors - 1), false);
            NView.GetZDO().Set(Keys.RoomRadius, Mathf.Clamp(radius, 1f, 20f));
        }
    }
}
