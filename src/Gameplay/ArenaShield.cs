/*
 * Three placeable shield pieces share their state through the static lists in ShieldNet. Each
 * piece adds itself in Awake only once its ZNetView has a ZDO, and removes itself in OnDestroy. A
 * generator keeps its fuel in its ZDO and feeds the single nearest connector in reach: a dome
 * core, a ring adapter or a desk. Cores and adapters get their charge back by summing the fuel of
 * the generators that feed them. Players never write a ZDO directly: Interact and SendDrain invoke
 * RPCs, and only the owning peer applies them, clamping the stored values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BattleArena.Core;
using BattleArena.Visual;
using UnityEngine;

namespace BattleArena.Gameplay
{
    // ============================================================
    //  Fuel generator
    //
    //      Takes the configured fuel item. Alt + Use adds up to 10 at once.
    //      The fuel is stored in the ZDO and only the owner changes it.
    // ============================================================
    public class ArenaShieldGen : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// ZDO key for the stored fuel. It is a stable hash, so every peer derives the same key
        /// from the string.
        /// </summary>
        private static readonly int FuelKey = "ba_shield_fuel".GetStableHashCode();
        private const string RpcAdd = "BA_ShieldAdd";
        private const string RpcDrain = "BA_ShieldDrain";
        private ZNetView _nview;
        private Component _connector;
        /// <summary>
        /// Starting at -9 makes the first read of Connector run the search, because Time.time minus
        /// -9 is always above 2.
        /// </summary>
        private float _connectorAt = -9f;

        public bool Valid => _nview != null && _nview.IsValid();
        /// <summary>
        /// Reads the replicated value, so after a drain or add RPC it shows the old amount until
        /// the owner's write arrives. It reads 0 while there is no ZDO.
        /// </summary>
        public float Fuel => Valid ? _nview.GetZDO().GetFloat(FuelKey, 0f) : 0f;
        public float MaxFuel => Cfg.FuelPerGenerator.Value;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            // Without a ZNetView or ZDO nothing is registered. The generator then never enters
            // ShieldNet.Generators, and Valid stays false.
            if (_nview == null || _nview.GetZDO() == null)
            {
                return;
            }

            _nview.Register<int>(RpcAdd, RPC_Add);
            _nview.Register<float>(RpcDrain, RPC_Drain);
            ShieldNet.Generators.Add(this);
        }

        private void OnDestroy() => ShieldNet.Generators.Remove(this);

        public Component Connector
        {
            get
            {
                // The search result is cached. It is refreshed every 2 seconds, or every 0.5
                // seconds while nothing was found, so a newly placed connector is picked up soon
                // without scanning every frame. A destroyed connector compares equal to null under
                // Unity's overloaded ==, which triggers the faster retry.
                if (Time.time - _connectorAt > 2f ||
                    (_connector == null && Time.time - _connectorAt > 0.5f))
                {
                    _connectorAt = Time.time;
                    Vector3 p = transform.position;
                    float reach = Cfg.GeneratorReach.Value;
                    // Candidates are all valid dome cores, ring adapters and desks within
                    // GeneratorReach, and the closest one wins. Example: with reach 10, a core at
                    // 6 m and a desk at 4 m, the desk is chosen.
                    _connector = ShieldNet.Cores.Where(c => c != null && c.Valid).Cast<Component>()
                        .Concat(ShieldNet.Adapters.Where(a => a != null && a.Valid))
                        .Concat(Desk.All.Where(d => d != null && d.Valid))
                        .Where(c => Vector3.Distance(c.transform.position, p) <= reach)
                        .OrderBy(c => Vector3.Distance(c.transform.position, p))
                        .FirstOrDefault();
                }

                return _connector;
            }
        }

        /// <summary>
        /// ShieldNet sums and drains fuel through this test. Because it matches one connector, a
        /// generator's fuel is counted for at most one connector.
        /// </summary>
        public bool Feeds(Component c) => c != null && Connector == c;

        /// <summary>Sends a drain request to the owner, which decreases the fuel</summary>
        public void SendDrain(float fuel)
        {
            // Any peer may call this. RPC_Drain ignores it on every peer that does not own the
            // ZDO.
            if (Valid)
            {
                _nview.InvokeRPC(RpcDrain, fuel);
            }
        }

        private void RPC_Drain(long sender, float fuel)
        {
            if (!_nview.IsOwner())
            {
                return;
            }

            // Floors at 0, so a drain larger than the stored fuel empties the generator. The flash
            // runs only on the owner, and only when a ShieldGenLook is attached.
            _nview.GetZDO().Set(FuelKey, Mathf.Max(0f, Fuel - fuel));
            GetComponent<ShieldGenLook>()?.Flash();
        }

        private void RPC_Add(long sender, int n)
        {
            if (!_nview.IsOwner())
            {
                return;
            }

            // Caps at MaxFuel again, since the room computed in Interact used a possibly stale
            // Fuel. Example: max 100, fuel 95, n 10 stores 100.
            _nview.GetZDO().Set(FuelKey, Mathf.Min(MaxFuel, Fuel + n));
        }

        /// <summary>
        /// The configured prefab name, trimmed. It is also the display text when no item is found
        /// under that name.
        /// </summary>
        private string FuelPrefab => Cfg.ShieldFuel.Value.Trim();

        /// <summary>
        /// Null while ObjectDB is missing or the prefab has no ItemDrop. Interact then refuses.
        /// </summary>
        private ItemDrop FuelItem => ObjectDB.instance == null
            ? null
            : ObjectDB.instance.GetItemPrefab(FuelPrefab)?.GetComponent<ItemDrop>();

        // ---------- Interacting ----------

        public string GetHoverName() => Lang.T("ba_shield_gen");

        public float GetHoverOffset() => 0f;

        public string GetHoverText()
        {
            if (!Valid)
            {
                return "";
            }

            Component link = Connector;
            // Dome link, ring link for adapters or desks, or an orange warning showing the reach
            // rounded to whole metres.
            string connText = link is DomeCore ? Lang.T("ba_gen_link_dome")
                : link is RingAdapter || link is Desk ? Lang.T("ba_gen_link_ring")
                : "<color=#e08060>" + Lang.T("ba_gen_link_none", Cfg.GeneratorReach.Value.ToString("0")) + "</color>";
            string fuel = FuelItem != null ? FuelItem.m_itemData.m_shared.m_name : FuelPrefab;

            // Localize replaces the $KEY_ tokens with bound keys. Fuel is rounded down, so 37.8 of
            // 100 shows as (37/100).
            return Localization.instance.Localize(
                Lang.T("ba_shield_gen") + $" ({Mathf.Floor(Fuel)}/{MaxFuel:0})\n"
                + connText + "\n"
                + "[<color=yellow><b>$KEY_Use</b></color>] " + Lang.T("ba_key_fuel", fuel) + "\n"
                + "[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] " + Lang.T("ba_key_fuel10", fuel));
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held keys, non-player users and objects without a ZDO are ignored.
            if (hold || !(user is Player player) || !Valid)
            {
                return false;
            }

            ItemDrop fuel = FuelItem;
            if (fuel == null)
            {
                return false;
            }

            // Only whole units fit: with MaxFuel 100 and Fuel 97.5, room is 2.
            int room = Mathf.FloorToInt(MaxFuel - Fuel);
            if (room <= 0)
            {
                player.Message(MessageHud.MessageType.Center, Lang.T("ba_msg_gen_full"), 0, null);
                // Returns true so the use counts as handled even though only a message is shown.
                return true;
            }

            string name = fuel.m_itemData.m_shared.m_name;
            int have = player.GetInventory().CountItems(name);
            if (have <= 0)
            {
                player.Message(MessageHud.MessageType.Center, Lang.T("ba_msg_gen_nofuel", Lang.L(name)), 0, null);
                return true;
            }

            // Plain Use adds 1 and Alt adds up to 10, limited by room and by the player's stock.
            // Example: Alt, room 2, have 7 gives 2. Items leave the inventory locally before the
            // owner applies the RPC.
            int take = Math.Min(Math.Min(alt ? 10 : 1, room), have);
            player.GetInventory().RemoveItem(name, take);
            _nview.InvokeRPC(RpcAdd, take);
            player.Message(MessageHud.MessageType.TopLeft, Lang.T("ba_msg_gen_added", take, Lang.L(name)), 0, null);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }

    // ============================================================
    //  Dome Core
    //      Radius selection and on/off. Protects the inside.
    //      Draws by sharing generator fuel. When there is no fuel, it does not work.
    // ============================================================
    public class DomeCore : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>Preset</summary>
        public static readonly float[] Radii = { 16f, 24f, 32f, 40f, 48f };
        /// <summary>
        /// ZDO keys for the radius and the on switch, hashed the same way on every peer.
        /// </summary>
        private static readonly int RadiusKey = "ba_dome_radius".GetStableHashCode();
        private static readonly int OnKey = "ba_dome_on".GetStableHashCode();
        private ZNetView _nview;

        public bool Valid => _nview != null && _nview.IsValid();

        /// <summary>
        /// Falls back to the middle preset, 32, until a radius is written or while there is no ZDO.
        /// </summary>
        public float Radius => Valid ? _nview.GetZDO().GetFloat(RadiusKey, Radii[2]) : Radii[2];

        // Valid: safe before ZDO assignment on prefab instances.
        public bool On => Valid && _nview.GetZDO().GetBool(OnKey, true);

        /// <summary>
        /// Total fuel of the generators whose nearest connector is this core, recomputed on every
        /// read.
        /// </summary>
        public float Charge => ShieldNet.Charge(this);

        /// <summary>
        /// Requires both the switch on and some fuel. ShieldNet.DomeAt considers only active cores.
        /// </summary>
        public bool Active => On && Charge > 0f;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            // Without a ZDO the core stays out of ShieldNet.Cores and has no RPC handler.
            if (_nview == null || _nview.GetZDO() == null)
            {
                return;
            }

            _nview.Register<float, bool>("BA_DomeSet", RPC_Set);
            ShieldNet.Cores.Add(this);
        }

        private void OnDestroy() => ShieldNet.Cores.Remove(this);

        /// <summary>Whether the position point is inside the dome</summary>
        public bool Contains(Vector3 p)
        {
            Vector3 o = transform.position;
            // Points more than 6 m below the core are excluded. Otherwise the test is a sphere of
            // Radius, using squared distances. Example: radius 16, and a point 10 m across and 3 m
            // up gives 109 <= 256, so it is inside.
            if (p.y < o.y - 6f)
            {
                return false;      //Far below the core does not count
            }

            return (p - o).sqrMagnitude <= Radius * Radius;
        }

        public string GetHoverName() => Lang.T("ba_dome_core");

        public float GetHoverOffset() => 0f;

        public string GetHoverText()
        {
            if (!Valid)
            {
                return "";
            }

            // Number of generators whose nearest connector is this core, shown in the "on" line.
            int gens = ShieldNet.Count(this);
            string state = !On
                ? Lang.T("ba_dome_off")
                : Charge <= 0f
                    ? "<color=#e08060>" + Lang.T("ba_dome_empty") + "</color>"
                    : Lang.T("ba_dome_on", Mathf.Floor(Charge), gens);

            return Localization.instance.Localize(
                Lang.T("ba_dome_core") + "\n" + state + "\n"
                + Lang.T("ba_ground_radius", Radius.ToString("0")) + "\n"
                + "[<color=yellow><b>$KEY_Use</b></color>] " + Lang.T("ba_key_radius") + "\n"
                + "[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] " + Lang.T(On ? "ba_key_dome_off" : "ba_key_dome_on"));
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || !(user is Player) || !Valid)
            {
                return false;
            }

            // Without access at the core's position, the use is consumed and nothing changes.
            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false))
            {
                return true;
            }

            float radius = Radius;
            bool on = On;
            // Alt toggles power and keeps the radius. Plain Use keeps power and steps the radius.
            if (alt)
            {
                on = !on;
            }
            else
            {
                // Takes the next preset strictly above the current radius, with 0.01 tolerance for
                // float noise, wrapping to the smallest. So 32 gives 40, 48 finds no index (-1)
                // and wraps to 16, and an off-preset 20 gives 24.
                int idx = Array.FindIndex(Radii, r => r > radius + 0.01f);
                radius = idx < 0 ? Radii[0] : Radii[idx];
            }

            // Radius and power always travel together, so the owner writes the full state from one
            // RPC.
            _nview.InvokeRPC("BA_DomeSet", radius, on);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        private void RPC_Set(long sender, float radius, bool on)
        {
            if (!_nview.IsOwner())
            {
                return;
            }

            // Any radius an RPC carries is bounded to 8..64, a wider range than the presets.
            _nview.GetZDO().Set(RadiusKey, Mathf.Clamp(radius, 8f, 64f));
            _nview.GetZDO().Set(OnKey, on);
        }
    }

    // ============================================================
    //  Ring Adapter
    //      Links to the nearest desk. Its generators add to that ring's charge,
    //      and three or more adapters give the ring shield its outline.
    // ============================================================
    public class RingAdapter : MonoBehaviour, Hoverable
    {
        private ZNetView _nview;
        private Desk _desk;
        private float _deskAt = -9f;

        public bool Valid => _nview != null && _nview.IsValid();

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            if (_nview == null || _nview.GetZDO() == null)
            {
                return;
            }

            // Only adapters with a ZDO join the registry that RingCharge and RingShape scan.
            ShieldNet.Adapters.Add(this);
        }

        private void OnDestroy() => ShieldNet.Adapters.Remove(this);

        public Desk Desk
        {
            get
            {
                // Re-resolves every 2 seconds, or at once if the cached desk stopped being valid.
                // The result may be null, which the hover text reports.
                if (Time.time - _deskAt > 2f || (_desk != null && !_desk.Valid))
                {
                    _deskAt = Time.time;
                    _desk = Desk.Nearest(transform.position);
                }

                return _desk;
            }
        }

        public string GetHoverName() => Lang.T("ba_ring_adapter");

        public float GetHoverOffset() => 0f;

        public string GetHoverText()
        {
            Desk d = Desk;
            if (d == null)
            {
                return Lang.T("ba_ring_adapter") + "\n<color=#e08060>" + Lang.T("ba_gate_nodesk", Cfg.LinkRange.Value.ToString("0")) + "</color>";
            }

            // Counts every adapter resolving to the same desk, this one included. Three or more
            // means the ring outline runs through the adapters.
            int n = ShieldNet.Adapters.Count(a => a != null && a.Desk == d);
            string shape = n >= 3 ? Lang.T("ba_adapter_ring", n) : Lang.T("ba_adapter_few", n);
            // The ring charge includes generators feeding the desk directly, not only those on
            // adapters.
            return Lang.T("ba_ring_adapter") + "\n" + shape + "\n"
                + Lang.T("ba_ring_charge", Mathf.Floor(ShieldNet.RingCharge(d)), ShieldNet.RingGenerators(d));
        }
    }
}
