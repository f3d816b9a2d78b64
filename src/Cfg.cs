/*
 * Registers the mod's BepInEx settings in a single Bind call and keeps each entry in a static
 * field or dictionary that the rest of the mod reads while running. Server-side options share an
 * admin-only attribute, while the client and watching sections are plain per-player options.
 * Recipe and station strings are bound once per base piece from ArenaPieces.Bases and stored by
 * prefab name. After binding, Bind hooks two handlers that raise RecipesChanged, so recipe
 * consumers can rebuild. Until Bind has run, the entry fields are null and both dictionaries are
 * empty.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BattleArena.Core;
using BattleArena.Gameplay;
using UnityEngine;

namespace BattleArena;

public static class Cfg
{
    /// <summary>
    /// Float options. Where a range is given, BepInEx's AcceptableValueRange keeps the stored value
    /// within it, so readers can rely on those bounds without checking them again.
    /// </summary>
    public static ConfigEntry<float> CountdownSeconds, LinkRange, ResultSeconds, ReturnSeconds,
        OutOfFieldSeconds, DefaultRoomRadius, BrawlDamage, EnterSeconds;
    public static ConfigEntry<bool> HealAfterFight, ProtectBuildings, ProtectSpectators, QuietDuringFight,
        AutoSpectateWhenDown, GhostWatch;
    public static ConfigEntry<string> ShieldFuel;
    public static ConfigEntry<bool> ArenaXp;
    public static ConfigEntry<float> XpFactor, DailyBudget, SkillPerPoint;
    public static ConfigEntry<bool> Betting;
    public static ConfigEntry<float> BetSeconds;
    public static ConfigEntry<int> MaxStake, BonusStakeCap;
    public static ConfigEntry<float> FuelPerGenerator, DamagePerFuel, GeneratorReach, RingShieldHeight;
    public static ConfigEntry<bool> ShowHud, ShowSideRings, ShowRoomsWithHammer, ShowFighterList, ShowFighterBars, MapPins;
    public static ConfigEntry<KeyCode> SpectateKey;
    public static ConfigEntry<MessagePlace> FightMessages;

    /// <summary>
    /// Carries no arguments, so handlers must read Recipes and Stations again themselves. It fires
    /// for local edits in the recipe section and after every configuration sync, even a sync that
    /// changed nothing about recipes.
    /// </summary>
    public static event Action RecipesChanged;

    public static void Bind(ConfigFile c)
    {
        // One attribute instance is shared by every server-side entry. Jotunn uses IsAdminOnly to
        // mark entries that only admins may change and that come from the server.
        var adminOnly = new ConfigurationManagerAttributes { IsAdminOnly = true };

        // The "1 - Arena" style section names carry a leading digit. The SettingChanged handler
        // below relies on the "3" prefix of the recipe section.
        CountdownSeconds = c.Bind("1 - Arena", "CountdownSeconds", 10f,
            new ConfigDescription("Seconds from the horn until the gates open.", new AcceptableValueRange<float>(3f, 60f), adminOnly));
        LinkRange = c.Bind("1 - Arena", "LinkRange", 50f,
            new ConfigDescription("Banners and gates within this many metres of a desk belong to its arena (the nearest desk wins).", new AcceptableValueRange<float>(10f, 150f), adminOnly));
        DefaultRoomRadius = c.Bind("1 - Arena", "DefaultRoomRadius", 4f,
            new ConfigDescription("Radius in metres of the room around a newly built banner (changed at the banner).", new AcceptableValueRange<float>(1.5f, 16f), adminOnly));
        ResultSeconds = c.Bind("1 - Arena", "ResultSeconds", 8f,
            new ConfigDescription("Seconds the result is shown before the fighters go back to their rooms.", new AcceptableValueRange<float>(2f, 60f), adminOnly));
        ReturnSeconds = c.Bind("1 - Arena", "ReturnSeconds", 45f,
            new ConfigDescription("Seconds the gates stay open at most for the fighters to walk back to their rooms.", new AcceptableValueRange<float>(5f, 300f), adminOnly));
        OutOfFieldSeconds = c.Bind("1 - Arena", "OutOfFieldSeconds", 15f,
            new ConfigDescription("A player who stays outside the field this long during a fight gives up.", new AcceptableValueRange<float>(3f, 120f), adminOnly));
        EnterSeconds = c.Bind("1 - Arena", "EnterSeconds", 10f,
            new ConfigDescription("A fight started with 'when I am in my room': seconds of count after its starter has stepped into a room.", new AcceptableValueRange<float>(3f, 60f), adminOnly));
        HealAfterFight = c.Bind("1 - Arena", "HealAfterFight", true,
            new ConfigDescription("Everyone who fought is healed to full health once back in a room.", null, adminOnly));
        ProtectBuildings = c.Bind("1 - Arena", "ProtectBuildings", true,
            new ConfigDescription("Fighters do not damage buildings within the arena (a troll would tear down the walls).", null, adminOnly));
        ProtectSpectators = c.Bind("1 - Arena", "ProtectSpectators", true,
            new ConfigDescription("Fighters and onlookers cannot hurt each other: no help from the stands, no stray blows into the crowd.", null, adminOnly));
        QuietDuringFight = c.Bind("1 - Arena", "QuietDuringFight", true,
            new ConfigDescription("No wild creatures spawn within the arena while a fight is on.", null, adminOnly));

        // A factor of 0 is within range and gives a value that turns those blows off entirely.
        BrawlDamage = c.Bind("2 - Brawling", "BrawlDamage", 1f,
            new ConfigDescription("Multiplies the blows of creatures that never attack on their own (deer ram, hares kick, hens peck).", new AcceptableValueRange<float>(0f, 10f), adminOnly));

        // A free string with no check at bind time. A prefab name that matches no item is still
        // accepted here.
        ShieldFuel = c.Bind("6 - Shields", "Fuel", "BoneFragments",
            new ConfigDescription("What the shield generators burn (an item's prefab name), like the game's own shield generator.", null, adminOnly));
        FuelPerGenerator = c.Bind("6 - Shields", "FuelPerGenerator", 50f,
            new ConfigDescription("How much fuel one generator holds. More generators on one dome or ring make it last longer.", new AcceptableValueRange<float>(1f, 1000f), adminOnly));
        DamagePerFuel = c.Bind("6 - Shields", "DamagePerFuel", 50f,
            new ConfigDescription("Damage a shield stops for one piece of fuel.", new AcceptableValueRange<float>(1f, 10000f), adminOnly));
        GeneratorReach = c.Bind("6 - Shields", "GeneratorReach", 20f,
            new ConfigDescription("A generator feeds the nearest dome core, ring adapter or arena desk within this many metres.", new AcceptableValueRange<float>(3f, 60f), adminOnly));
        RingShieldHeight = c.Bind("6 - Shields", "RingShieldHeight", 14f,
            new ConfigDescription("Height of the ring shield's wall and roof above the field: flying fighters stay below it.", new AcceptableValueRange<float>(4f, 60f), adminOnly));

        ArenaXp = c.Bind("7 - Experience", "ArenaXp", true,
            new ConfigDescription("Arena fights give experience: players the Holmgang skill, creatures their own mod's experience (Pig Riding, Bear Riding, Cluck Fighters, Wolfborn).", null, adminOnly));
        XpFactor = c.Bind("7 - Experience", "XpFactor", 0.5f,
            new ConfigDescription("Multiplies all arena experience (kept low: the arena is no farm).", new AcceptableValueRange<float>(0f, 10f), adminOnly));
        DailyBudget = c.Bind("7 - Experience", "DailyBudget", 30f,
            new ConfigDescription("Points a fighter gets in full each game day; beyond it every further point counts less and less.", new AcceptableValueRange<float>(1f, 1000f), adminOnly));
        SkillPerPoint = c.Bind("7 - Experience", "SkillPerPoint", 1f,
            new ConfigDescription("How much one point raises a player's Holmgang skill.", new AcceptableValueRange<float>(0f, 20f), adminOnly));

        Betting = c.Bind("8 - Betting", "Betting", true,
            new ConfigDescription("A betting board at an arena takes bets in coins during the countdown.", null, adminOnly));
        // Bound separately from CountdownSeconds. According to its description, it only lengthens
        // the countdown when a betting board is present.
        BetSeconds = c.Bind("8 - Betting", "BetSeconds", 30f,
            new ConfigDescription("With a betting board at the arena the countdown lasts at least this long, to leave time for the bets.", new AcceptableValueRange<float>(5f, 300f), adminOnly));
        MaxStake = c.Bind("8 - Betting", "MaxStake", 1000,
            new ConfigDescription("Most coins one player may bet on a round.", new AcceptableValueRange<int>(1, 100000), adminOnly));
        // The lower bound is 0, unlike MaxStake, which must be at least 1.
        BonusStakeCap = c.Bind("8 - Betting", "BonusStakeCap", 100,
            new ConfigDescription("Only this much of each stake counts for the house bonus (5 % with one bettor and two fighters, more with more fighters, bettors and onlookers, at most 40 %), so a big stake is no gold mine.", new AcceptableValueRange<int>(0, 100000), adminOnly));

        // Each base piece adds two entries to "3 - Recipes": its prefab name and prefab name plus
        // "_Station". Editing either one raises RecipesChanged. Dictionary indexer assignment
        // means a prefab name listed twice in Bases keeps the last entry bound.
        foreach (var b in ArenaPieces.Bases)
        {
            // The default cost comes from the piece definition. The stored string is read
            // elsewhere, and no parsing happens here.
            Recipes[b.Prefab] = c.Bind("3 - Recipes", b.Prefab, b.DefaultRecipe,
                new ConfigDescription("Cost of this piece in its first material; the other materials swap the wood (or stone) for dark wood (fine wood), stone, black marble or grausten.", null, adminOnly));
            Stations[b.Prefab] = c.Bind("3 - Recipes", b.Prefab + "_Station", b.DefaultStation,
                new ConfigDescription("The station it is built near (prefab name).", null, adminOnly));
        }

        // Client options use the plain description overload with no admin attribute, so each
        // player keeps their own value.
        ShowHud = c.Bind("4 - Client", "ShowHud", true,
            "Show the sides, the time and the score at the top of the screen near a fight.");
        ShowSideRings = c.Bind("4 - Client", "ShowSideRings", true,
            "Draw a ring in the side's colour on the ground under every fighter.");
        ShowRoomsWithHammer = c.Bind("4 - Client", "ShowRoomsWithHammer", true,
            "Mark the rooms and the field on the ground while the hammer is in your hand.");

        // The same key both starts and stops watching, so it must not clash with a game key the
        // player needs near a fight.
        SpectateKey = c.Bind("5 - Watching", "SpectateKey", KeyCode.K,
            "Key to watch a fight near you (and to stop watching). While watching: A/D next fighter, 1 overview, 2 follow, 3 through its eyes, mouse to turn, wheel to zoom, Esc back.");
        FightMessages = c.Bind("5 - Watching", "FightMessages", MessagePlace.Center,
            "Where the calls of a fight appear (\"the wolf brings down the boar\"): in the middle of the screen, top left, or not at all.");
        ShowFighterList = c.Bind("5 - Watching", "ShowFighterList", true,
            "Show every fighter with a health bar on the right of the screen near a fight.");
        ShowFighterBars = c.Bind("5 - Watching", "ShowFighterBars", true,
            "Show the health bar over every fighter on the field (not only within 10 m), its name in its side's colour.");
        MapPins = c.Bind("5 - Watching", "MapPins", true,
            "Mark the fighters on the map during a fight.");
        AutoSpectateWhenDown = c.Bind("5 - Watching", "AutoSpectateWhenDown", true,
            "When you fall in a spared fight, watch your side until the fight is over.");
        GhostWatch = c.Bind("5 - Watching", "GhostWatch", true,
            "Killed in a fight to the death, stay as a ghost and watch it to the end before you wake up in your bed (the spectate key wakes you at once).");

        // Fires when any entry in this file changes. The null-conditional chain means an event
        // without a changed setting is ignored instead of throwing.
        c.SettingChanged += (_, a) =>
        {
            // A prefix test on the section name. A change to "Forge_Station" in "3 - Recipes"
            // raises the event, but a change to ShowHud in "4 - Client" does not. Any future
            // section whose name starts with "3" would also trigger it.
            if (a?.ChangedSetting?.Definition.Section.StartsWith("3") == true)
                RecipesChanged?.Invoke();
        };
        // After a client joins and receives the server's values, the recipe strings may differ
        // from the local file, so listeners rebuild without looking at what changed.
        Jotunn.Managers.SynchronizationManager.OnConfigurationSynchronized += (_, _) => RecipesChanged?.Invoke();
    }

    /// <summary>
    /// Keyed by base piece prefab name and filled only in Bind. The reference is readonly, but the
    /// entries themselves hold live values that can change at runtime.
    /// </summary>
    public static readonly Dictionary<string, ConfigEntry<string>> Recipes = new();
    /// <summary>
    /// Same keys as Recipes. Each value names the station prefab the piece is built near.
    /// </summary>
    public static readonly Dictionary<string, ConfigEntry<string>> Stations = new();
}
