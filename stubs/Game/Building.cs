// Stand-in for the game's buildings: pieces and their costs, the hammer's piece table, wear and
// damage, crafting stations and their area marker, wards, chairs and the world's other objects.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

public sealed class Piece : MonoBehaviour
{
    [Serializable]
    public sealed class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    public static List<Piece> s_allPieces = new List<Piece>();
    public string m_name = "", m_description = "", m_category = "";
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public bool m_groundOnly, m_noInWater, m_clipEverything;

    void Awake() { if (GetComponent<ZNetView>()?.IsValid() == true) s_allPieces.Add(this); }
    void OnDestroy() => s_allPieces.Remove(this);
}

/// <summary>The pieces a tool builds, by category.</summary>
public sealed class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public sealed class WearNTear : MonoBehaviour
{
    static readonly int HealthKey = "wnt_health".GetStableHashCode();
    public GameObject m_new, m_worn, m_broken;
    public GameObject[] m_fragmentRoots;
    public bool m_supports = true;
    public float m_health = 100f;
    ZNetView _nview;

    void Awake()
    {
        _nview = GetComponent<ZNetView>();
        if (_nview != null && _nview.IsValid()) _nview.Register<HitData>("RPC_WNTDamage", RPC_Damage);
    }

    float Health => _nview != null && _nview.IsValid() ? _nview.GetZDO().GetFloat(HealthKey, m_health) : m_health;
    public float GetHealthPercentage() => m_health > 0f ? Mathf.Clamp01(Health / m_health) : 0f;

    public void Damage(HitData hit) { if (_nview != null && _nview.IsValid()) _nview.InvokeRPC("RPC_WNTDamage", hit); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (!_nview.IsOwner()) return;
        // The blow's total damage is taken as it stands here; the game first applies the piece's
        // damage modifiers and the tool tier it needs before wear is lost.
        float left = Health - hit.GetTotalDamage();
        _nview.GetZDO().Set(HealthKey, left);
        if (left <= 0f) ZNetScene.instance.Destroy(gameObject);
    }
}

public sealed class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public float m_rangeBuild = 20f;
    public GameObject m_areaMarker;
}

/// <summary>Draws a ring of segments on the ground: here it keeps its radius and segments and draws nothing.</summary>
public sealed class CircleProjector : MonoBehaviour
{
    public float m_radius = 5f, m_speed = 0.1f, m_start, m_turns = 1f;
    public int m_nrOfSegments = 20;
    public GameObject m_prefab;
    public LayerMask m_mask;
    public bool m_sliceLines;
}

public static class PrivateArea
{
    /// <summary>No ward stands in this world, so every place may be used.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) => true;
}

public sealed class Chair : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "";
    public float m_useDistance = 2f;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !(user is Player p)) return false;
        if (Vector3.Distance(p.transform.position, transform.position) > m_useDistance) return false;
        p.AttachTo(this);
        return true;
    }

    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");
}

public sealed class Destructible : MonoBehaviour { }
public sealed class MineRock : MonoBehaviour { }
public sealed class MineRock5 : MonoBehaviour { }
public sealed class TreeBase : MonoBehaviour { }
public sealed class TreeLog : MonoBehaviour { }
public sealed class Pickable : MonoBehaviour { }
