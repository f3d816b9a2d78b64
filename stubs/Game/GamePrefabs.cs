// Stand-in for the game's own prefabs and words: the vanilla pieces the mod clones, the stations
// its recipes name, the items of its recipes, bets and fuel, and the creatures its scenes and
// scripts spawn, each with its health, size, faction, kind of brain and weapon or none.
using System.Collections.Generic;
using UnityEngine;

public static partial class GameHost
{
    /// <summary>
    /// Only these tokens have an English word in this stub, so any other token the mod shows stays
    /// as its raw $token.
    /// </summary>
    static readonly (string token, string word)[] Words =
    {
        ("KEY_Use", "E"), ("KEY_AltPlace", "Left Shift"), ("hud_tame", "Tame"), ("hud_tamefollow", "follows"), ("hud_tamestay", "stays"), ("piece_use", "Use"),
        ("msg_youdied", "You died"), ("msg_respawned", "You wake up"), ("msg_skillup", "Skill improved"),
        ("piece_workbench", "Workbench"), ("piece_forge", "Forge"), ("piece_stonecutter", "Stonecutter"),
        ("piece_irongrate", "Iron gate"), ("piece_stonewall1x1", "Stone wall"), ("piece_woodbeam", "Wood beam"),
        ("item_coins", "Coins"), ("item_bonefragments", "Bone fragments"), ("item_arrow_wood", "Wood arrow"),
        ("item_hammer", "Hammer"), ("item_wood", "Wood"), ("item_bronze", "Bronze"), ("item_leatherscraps", "Leather scraps"),
        ("item_resin", "Resin"), ("item_stone", "Stone"), ("item_finewood", "Fine wood"), ("item_blackmarble", "Black marble"),
        ("item_grausten", "Grausten"), ("item_iron", "Iron"), ("item_surtlingcore", "Surtling core"),
        ("enemy_boar", "Boar"), ("enemy_wolf", "Wolf"), ("enemy_troll", "Troll"), ("enemy_greydwarf", "Greydwarf"),
        ("enemy_greydwarfbrute", "Greydwarf brute"), ("animal_deer", "Deer"), ("animal_hare", "Hare"), ("animal_hen", "Hen"),
        ("animal_chicken", "Chicken"), ("enemy_loxcalf", "Lox calf"), ("animal_seal", "Seal"), ("enemy_wolfcub", "Wolf cub"),
        ("enemy_boarpiggy", "Piggy"), ("animal_bjorncub", "Bear cub"), ("enemy_bat", "Bat"), ("enemy_neck", "Neck"),
        ("enemy_skeleton", "Skeleton"),
    };

    // name, token, health, radius, height, faction, brain (M monster, A animal), weapon (animation, range, damage) or none, tameable
    static readonly (string name, string token, float hp, float r, float h, Character.Faction f, char ai, (string anim, float range, float dmg)? weapon, bool tame)[] Creatures =
    {
        ("Boar", "$enemy_boar", 10f, 0.5f, 1.0f, Character.Faction.AnimalsVeg, 'M', null, true),
        ("Wolf", "$enemy_wolf", 80f, 0.6f, 1.2f, Character.Faction.MountainMonsters, 'M', ("attack", 2f, 20f), true),
        ("Troll", "$enemy_troll", 600f, 1.0f, 4.0f, Character.Faction.ForestMonsters, 'M', ("attack_punch", 3f, 50f), false),
        ("Greydwarf", "$enemy_greydwarf", 40f, 0.5f, 1.6f, Character.Faction.ForestMonsters, 'M', ("attack", 1.8f, 10f), false),
        ("Greydwarf_Elite", "$enemy_greydwarfbrute", 150f, 0.7f, 2.2f, Character.Faction.ForestMonsters, 'M', ("attack", 2.2f, 25f), false),
        ("Deer", "$animal_deer", 10f, 0.5f, 1.5f, Character.Faction.AnimalsVeg, 'A', null, false),
        ("Hare", "$animal_hare", 10f, 0.3f, 0.5f, Character.Faction.AnimalsVeg, 'A', null, false),
        ("Hen", "$animal_hen", 15f, 0.3f, 0.6f, Character.Faction.AnimalsVeg, 'A', null, true),
        ("Chicken", "$animal_chicken", 5f, 0.25f, 0.4f, Character.Faction.AnimalsVeg, 'A', null, true),
        ("Lox_Calf", "$enemy_loxcalf", 100f, 0.8f, 1.6f, Character.Faction.PlainsMonsters, 'A', null, true),
        ("Seal", "$animal_seal", 60f, 0.6f, 0.8f, Character.Faction.AnimalsVeg, 'A', null, false),
        ("Wolf_cub", "$enemy_wolfcub", 20f, 0.3f, 0.6f, Character.Faction.MountainMonsters, 'A', null, true),
        ("Boar_piggy", "$enemy_boarpiggy", 5f, 0.2f, 0.4f, Character.Faction.AnimalsVeg, 'A', null, true),
        ("Bjorn_cub", "$animal_bjorncub", 40f, 0.4f, 0.8f, Character.Faction.AnimalsVeg, 'A', null, true),
        ("Bat", "$enemy_bat", 2f, 0.25f, 0.4f, Character.Faction.Undead, 'M', ("attack", 1f, 5f), false),
        ("Neck", "$enemy_neck", 5f, 0.3f, 0.6f, Character.Faction.AnimalsVeg, 'M', ("attack", 1.5f, 6f), false),
        ("Skeleton_Friendly", "$enemy_skeleton", 40f, 0.4f, 1.8f, Character.Faction.PlayerSpawned, 'M', ("swing_sword", 2f, 15f), false),
    };

    // prefab, token, stack size, type
    static readonly (string name, string token, int stack, ItemDrop.ItemData.ItemType type)[] Items =
    {
        ("Coins", "$item_coins", 999, ItemDrop.ItemData.ItemType.Material),
        ("BoneFragments", "$item_bonefragments", 50, ItemDrop.ItemData.ItemType.Material),
        ("ArrowWood", "$item_arrow_wood", 100, ItemDrop.ItemData.ItemType.Ammo),
        ("Hammer", "$item_hammer", 1, ItemDrop.ItemData.ItemType.Tool),
        ("Wood", "$item_wood", 50, ItemDrop.ItemData.ItemType.Material),
        ("Bronze", "$item_bronze", 50, ItemDrop.ItemData.ItemType.Material),
        ("LeatherScraps", "$item_leatherscraps", 50, ItemDrop.ItemData.ItemType.Material),
        ("Resin", "$item_resin", 50, ItemDrop.ItemData.ItemType.Material),
        ("Stone", "$item_stone", 50, ItemDrop.ItemData.ItemType.Material),
        ("FineWood", "$item_finewood", 50, ItemDrop.ItemData.ItemType.Material),
        ("BlackMarble", "$item_blackmarble", 50, ItemDrop.ItemData.ItemType.Material),
        ("Grausten", "$item_grausten", 50, ItemDrop.ItemData.ItemType.Material),
        ("Iron", "$item_iron", 50, ItemDrop.ItemData.ItemType.Material),
        ("SurtlingCore", "$item_surtlingcore", 50, ItemDrop.ItemData.ItemType.Material),
    };

    static GameObject NewPrefab(string name, params System.Type[] components)
    {
        var go = new GameObject(name, components);
        go.transform.SetParent(_library.transform, false);
        Prefabs.Add(go);
        return go;
    }

    /// <summary>
    /// Each piece and station gets a single box collider of the given size, raised by half its
    /// height so that its base sits at the prefab's origin; for example, the 1x1x1 stone wall is
    /// centred at y 0.5.
    /// </summary>
    static void Model(GameObject go, string material, Vector3 size)
    {
        var m = new GameObject("New", typeof(MeshFilter), typeof(MeshRenderer));
        m.transform.SetParent(go.transform, false);
        m.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = material };
        var box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.center = new Vector3(0f, size.y / 2f, 0f);
    }

    static void BuildPrefabs()
    {
        foreach (var (name, token, stack, type) in Items)
        {
            var go = NewPrefab(name, typeof(ZNetView));
            var drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = token;
            drop.m_itemData.m_shared.m_maxStackSize = stack;
            drop.m_itemData.m_shared.m_itemType = type;
            drop.m_itemData.m_dropPrefab = go;
        }
        // An arrow is shot as a missile of its own.
        var arrow = NewPrefab("arrow_wood_projectile", typeof(ZNetView));
        arrow.AddComponent<Projectile>();
        Prefab("ArrowWood").GetComponent<ItemDrop>().m_itemData.m_shared.m_attack = new Attack { m_attackAnimation = "bow_fire", m_attackProjectile = arrow };

        foreach (var (name, token, material, size) in new[]
        {
            ("iron_grate", "$piece_irongrate", "iron", new Vector3(2f, 2f, 0.2f)),
            ("stone_wall_1x1", "$piece_stonewall1x1", "stone", new Vector3(1f, 1f, 1f)),
            ("wood_beam", "$piece_woodbeam", "wood", new Vector3(2f, 0.2f, 0.2f)),
        })
        {
            var go = NewPrefab(name, typeof(ZNetView));
            go.layer = 10;
            go.AddComponent<Piece>().m_name = token;
            go.AddComponent<WearNTear>();
            Model(go, material, size);
        }

        var segment = NewPrefab("_circle_segment", typeof(MeshFilter), typeof(MeshRenderer));
        foreach (var (name, token) in new[] { ("piece_workbench", "$piece_workbench"), ("forge", "$piece_forge"), ("piece_stonecutter", "$piece_stonecutter") })
        {
            var go = NewPrefab(name, typeof(ZNetView));
            go.AddComponent<Piece>().m_name = token;
            go.AddComponent<WearNTear>();
            Model(go, "wood", new Vector3(2f, 1f, 1f));
            var station = go.AddComponent<CraftingStation>();
            station.m_name = token;
            var marker = new GameObject("AreaMarker");
            marker.transform.SetParent(go.transform, false);
            marker.SetActive(false);
            var proj = marker.AddComponent<CircleProjector>();
            proj.m_prefab = segment;
            proj.m_radius = station.m_rangeBuild;
            proj.m_nrOfSegments = 80;
            station.m_areaMarker = marker;
        }

        Prefab("Hammer").AddComponent<PieceTable>();

        var player = NewPrefab("Player", typeof(ZNetView), typeof(Rigidbody), typeof(ZSyncAnimation));
        player.AddComponent<CapsuleCollider>().radius = 0.4f;
        player.AddComponent<Skills>();
        var pc = player.AddComponent<Player>();
        pc.m_name = "Human";
        pc.m_health = 25f;
        pc.m_faction = Character.Faction.Players;
        player.AddComponent<PlayerController>();
        Animated(player, "emote_rest");

        foreach (var c in Creatures)
        {
            var go = NewPrefab(c.name, typeof(ZNetView), typeof(Rigidbody), typeof(ZSyncAnimation));
            var col = go.AddComponent<CapsuleCollider>();
            col.radius = c.r;
            col.height = c.h;
            // A creature gets a Humanoid only when the table gives it a weapon, and a plain
            // Character otherwise, so the Boar here has no attack item.
            var ch = c.weapon.HasValue ? go.AddComponent<Humanoid>() : go.AddComponent<Character>();
            ch.m_name = c.token;
            ch.m_health = c.hp;
            ch.m_faction = c.f;
            ch.m_flying = c.name == "Bat";
            // Walk and run speeds are derived from the collider radius, not set for each creature:
            // a Wolf with radius 0.6 walks at 2.7 and runs at 6.4, and a Hare with radius 0.3
            // walks at 2.1 and runs at 5.2.
            ch.m_walkSpeed = 1.5f + c.r * 2f;
            ch.m_runSpeed = 4f + c.r * 4f;
            if (c.ai == 'M') go.AddComponent<MonsterAI>(); else go.AddComponent<AnimalAI>();
            if (c.tame) go.AddComponent<Tameable>();
            var anims = new List<string> { "sleeping", "wakeup" };
            if (c.weapon.HasValue)
            {
                var (anim, range, dmg) = c.weapon.Value;
                var w = NewPrefab(c.name + "_attack", typeof(ZNetView));
                var item = w.AddComponent<ItemDrop>().m_itemData;
                item.m_dropPrefab = w;
                item.m_shared.m_name = c.name + " attack";
                item.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
                item.m_shared.m_attack = new Attack { m_attackAnimation = anim };
                item.m_shared.m_aiAttackRange = range;
                item.m_shared.m_aiTargetType = ItemDrop.ItemData.AiTarget.Enemy;
                item.m_shared.m_damages = new HitData.DamageTypes { m_slash = dmg };
                ((Humanoid)ch).m_defaultItems = new[] { w };
                anims.Add(anim);
            }
            Animated(go, anims.ToArray());
        }
    }

    // A visual child with an animator that has these parameters.
    static void Animated(GameObject go, params string[] parameters)
    {
        // The animator has only the parameters it is given, all of them bools.
        var visual = new GameObject("Visual", typeof(MeshFilter), typeof(SkinnedMeshRenderer));
        visual.transform.SetParent(go.transform, false);
        var an = visual.AddComponent<Animator>();
        an.runtimeAnimatorController = new RuntimeAnimatorController { name = go.name };
        var list = new List<AnimatorControllerParameter>();
        foreach (var p in parameters) list.Add(new AnimatorControllerParameter { name = p, type = AnimatorControllerParameterType.Bool });
        an.parameters = list.ToArray();
    }
}
