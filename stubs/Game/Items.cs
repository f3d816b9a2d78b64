// Stand-in for the game's items: item prefabs and their shared data, inventories, the item
// database, attacks and missiles.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public sealed class Attack
{
    public string m_attackAnimation = "";
    public GameObject m_attackProjectile;
}

public sealed class ItemDrop : MonoBehaviour
{
    [Serializable]
    public sealed class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir }
        public enum AiTarget { Enemy, FriendHurt, Friends }

        // Shared by every item of a kind: copies of an item keep the same one.
        public sealed class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public Attack m_attack;
            public float m_aiAttackRange = 2f;
            public AiTarget m_aiTargetType;
            public HitData.DamageTypes m_damages;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public GameObject m_dropPrefab;

        public bool IsWeapon() => m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.Bow;
        public ItemData Clone() => new ItemData { m_shared = m_shared, m_stack = m_stack, m_dropPrefab = m_dropPrefab };
    }

    public ItemData m_itemData = new ItemData();

    /// <summary>
    /// The dropped object keeps the item data of its prefab and takes only the stack here, whereas
    /// the game's DropItem gives the drop a copy of the passed item's data.
    /// </summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var prefab = item.m_dropPrefab;
        if (prefab == null) return null;
        var go = Instantiate(prefab, position, rotation);
        var drop = go.GetComponent<ItemDrop>();
        drop.m_itemData.m_stack = amount;
        return drop;
    }
}

public sealed class Inventory
{
    readonly List<ItemDrop.ItemData> _items = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => _items;

    /// <summary>
    /// Only the name is matched here: quality and matchWorldLevel are ignored, while the game's
    /// inventory counts only items of the asked quality when one is given.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
        => _items.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    /// <summary>
    /// Only checks that the prefab carries an ItemDrop, so a full inventory never refuses here; the
    /// game's version also looks for a free slot or room on a stack.
    /// </summary>
    public bool CanAddItem(GameObject prefab, int stack = -1) => prefab != null && prefab.GetComponent<ItemDrop>() != null;

    public bool AddItem(GameObject prefab, int amount)
    {
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0) return false;
        var have = _items.FirstOrDefault(i => i.m_shared == drop.m_itemData.m_shared && i.m_stack < i.m_shared.m_maxStackSize);
        if (have != null && have.m_shared.m_maxStackSize > 1) have.m_stack += amount;
        else
        {
            var item = drop.m_itemData.Clone();
            item.m_stack = amount;
            item.m_dropPrefab = prefab;
            _items.Add(item);
        }
        return true;
    }

    /// <summary>
    /// Quality, variant and the crafter arguments are dropped here, so the returned item carries
    /// none of them, unlike the game's version, which sets them on the new item.
    /// </summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool cheated, bool pickedUp)
    {
        var prefab = ObjectDB.instance?.GetItemPrefab(name);
        if (!AddItem(prefab, stack)) return null;
        var shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
        return _items.Last(i => i.m_shared == shared);
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var i in _items.Where(i => i.m_shared.m_name == name).ToList())
        {
            if (amount <= 0) break;
            int take = Math.Min(amount, i.m_stack);
            i.m_stack -= take;
            amount -= take;
            if (i.m_stack <= 0) _items.Remove(i);
        }
    }
}

public sealed class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; set; }
    public List<GameObject> m_items = new List<GameObject>();
    public Dictionary<int, TerrainOp> m_terrainOpsByHash = new Dictionary<int, TerrainOp>();

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(g => g != null && g.name == name);

    /// <summary>Refreshes the lookups the game keeps beside its item list.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRegisters()
    {
        m_terrainOpsByHash.Clear();
        foreach (var op in ZNetScene.instance != null ? ZNetScene.instance.m_prefabs : new List<GameObject>())
        {
            var t = op != null ? op.GetComponent<TerrainOp>() : null;
            if (t != null) m_terrainOpsByHash[op.name.GetStableHashCode()] = t;
        }
    }
}

/// <summary>A missile: flies on its own, strikes the first character in its way or the ground.</summary>
public sealed class Projectile : MonoBehaviour
{
    public ZNetView m_nview;
    public HitData.DamageTypes m_damage;
    public Vector3 m_startPoint;
    public bool m_didHit;
    public float m_gravity = 5f, m_ttl = 10f;
    Vector3 _vel;
    HitData _hit;
    Character _owner;

    void Awake() => m_nview = GetComponent<ZNetView>();

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        _owner = owner;
        _vel = velocity;
        _hit = hitData;
        if (hitData != null) m_damage = hitData.m_damage;
        m_startPoint = transform.position;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        if (m_didHit || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        float dt = Time.fixedDeltaTime;
        m_ttl -= dt;
        _vel += Vector3.down * (m_gravity * dt);
        var p = transform.position + _vel * dt;
        transform.position = p;
        if (_vel.sqrMagnitude > 1e-4f) transform.rotation = Quaternion.LookRotation(_vel);
        foreach (var c in Character.GetAllCharacters())
        {
            if (c == null || c == _owner || c.IsDead()) continue;
            if (Vector3.Distance(c.GetCenterPoint(), p) < c.GetRadius() + 0.4f || (Utils.DistanceXZ(c.transform.position, p) < c.GetRadius() + 0.2f && p.y >= c.transform.position.y && p.y <= c.GetHeadPoint().y))
            {
                OnHit(c.GetComponent<Collider>(), p, false, -transform.forward);
                ZNetScene.instance.Destroy(gameObject);
                return;
            }
        }
        if (m_ttl <= 0f || (ZoneSystem.instance != null && p.y < ZoneSystem.instance.GetGroundHeight(p)))
        {
            OnHit(null, p, false, Vector3.up);
            ZNetScene.instance.Destroy(gameObject);
        }
    }

    public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        if (m_didHit) return;
        m_didHit = true;
        var c = collider != null ? collider.GetComponentInParent<Character>() : null;
        if (c == null || _hit == null) return;
        _hit.m_point = hitPoint;
        _hit.m_damage = m_damage;
        c.Damage(_hit);
    }
}
