// Replacement for Jotunn, the library the mod registers its pieces, texts, skill and panels
// with: written from the mod's calls, it hands each registration on to the stand-in game.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Marks how the configuration manager treats an entry; admin-only ones are synchronised from the server.</summary>
public sealed class ConfigurationManagerAttributes
{
    public bool IsAdminOnly;
}

namespace Jotunn
{
    /// <summary>The library's own plugin: it tells the mods when the game's prefabs exist and when a world's settings were synchronised.</summary>
    [BepInPlugin(ModGuid, "Jotunn", "2.0.0")]
    public sealed class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        bool _prefabsRaised;
        ZNet _synced;

        void Update()
        {
            if (!_prefabsRaised && ObjectDB.instance != null && GameHost.Prefabs.Count > 0)
            {
                _prefabsRaised = true;
                PrefabManager.RaiseVanillaPrefabsAvailable();
            }
            if (ZNet.instance != null && _synced != ZNet.instance)
            {
                _synced = ZNet.instance;
                SynchronizationManager.Synchronize(true);
            }
        }
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        // One process is server and client here: there is no other peer to check against.
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) { }
    }

    public static class AssetUtils
    {
        static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>Takes a PNG's size into the texture; false for anything that is not a PNG.</summary>
        public static bool LoadImage(Texture2D texture, byte[] data)
        {
            if (texture == null || data == null || data.Length < 24 || !data.Take(8).SequenceEqual(PngSignature)) return false;
            texture.width = BigEndian(data, 16);
            texture.height = BigEndian(data, 20);
            return true;
        }

        static int BigEndian(byte[] d, int at) => d[at] << 24 | d[at + 1] << 16 | d[at + 2] << 8 | d[at + 3];
    }
}

namespace Jotunn.Configs
{
    public sealed class PieceConfig
    {
        public string Name = "", Description = "", PieceTable = "", Category = "", CraftingStation = "";
        public Sprite Icon;
    }

    public sealed class SkillConfig
    {
        public string Identifier = "", Name = "", Description = "";
        public float IncreaseStep = 1f;
    }
}

namespace Jotunn.Entities
{
    public sealed class CustomLocalization
    {
        internal readonly Dictionary<string, Dictionary<string, string>> Texts = new Dictionary<string, Dictionary<string, string>>();

        public void AddTranslation(in string language, in string token, string translation)
        {
            if (!Texts.TryGetValue(language, out var d)) Texts[language] = d = new Dictionary<string, string>();
            d[token] = translation;
            Localization.instance?.AddWord(language, token, translation);
        }

        public string TryTranslate(string language, string token) => Texts.TryGetValue(language, out var d) && d.TryGetValue(token, out var t) ? t : null;
    }

    /// <summary>A piece cloned from a game prefab under its own name.</summary>
    public sealed class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public PieceConfig Config { get; }

        /// <summary>
        /// CraftingStation in the config is never applied here, while Jotunn's CustomPiece sets the
        /// piece's crafting station from it.
        /// </summary>
        public CustomPiece(string name, string baseName, PieceConfig config)
        {
            Config = config;
            var from = GameHost.Prefab(baseName);
            if (from == null) return;
            PiecePrefab = PrefabManager.Instance.CreateClonedPrefab(name, from);
            var piece = PiecePrefab.GetComponent<Piece>();
            if (piece == null) return;
            piece.m_name = config.Name;
            piece.m_description = config.Description;
            piece.m_icon = config.Icon;
            piece.m_category = config.Category;
        }
    }
}

namespace Jotunn.Managers
{
    public sealed class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;
        GameObject _container;

        internal static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        public GameObject GetPrefab(string name) => GameHost.Prefab(name);

        /// <summary>A copy kept inactive, so nothing of it wakes until it is instanced.</summary>
        public GameObject CreateClonedPrefab(string name, GameObject from)
        {
            if (_container == null) { _container = new GameObject("_JotunnPrefabs"); _container.SetActive(false); }
            var go = UnityEngine.Object.Instantiate(from);
            go.transform.SetParent(_container.transform, false);
            go.name = name;
            return go;
        }
    }

    public sealed class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        /// <summary>Puts the piece in its tool's table under its category, and in the scene's prefabs.</summary>
        public bool AddPiece(CustomPiece piece)
        {
            if (piece?.PiecePrefab == null) return false;
            var tool = GameHost.Prefab(piece.Config.PieceTable);
            var table = tool != null ? tool.GetComponent<PieceTable>() : null;
            if (table == null) return false;
            if (!table.m_pieces.Contains(piece.PiecePrefab)) table.m_pieces.Add(piece.PiecePrefab);
            GameHost.AddPrefab(piece.PiecePrefab);
            return true;
        }
    }

    public sealed class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        readonly CustomLocalization _localization = new CustomLocalization();
        public CustomLocalization GetLocalization() => _localization;
    }

    public sealed class SkillManager
    {
        public static SkillManager Instance { get; } = new SkillManager();
        readonly Dictionary<string, Skills.SkillDef> _skills = new Dictionary<string, Skills.SkillDef>();

        /// <summary>A skill the game knows from now on, its type drawn from the identifier.</summary>
        public Skills.SkillType AddSkill(SkillConfig config)
        {
            var type = (Skills.SkillType)Math.Abs(config.Identifier.GetStableHashCode());
            var def = new Skills.SkillDef { m_skill = type, m_description = config.Description, m_increseStep = config.IncreaseStep };
            _skills[config.Identifier] = def;
            Skills.Defs.RemoveAll(d => d.m_skill == type);
            Skills.Defs.Add(def);
            Localization.instance?.AddWord("English", "skill_" + (int)type, config.Name);
            return type;
        }

        public Skills.SkillDef GetSkill(string identifier) => _skills.TryGetValue(identifier, out var d) ? d : null;
    }

    public sealed class ConfigurationSynchronizationEventArgs : EventArgs { }

    public static class SynchronizationManager
    {
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        /// <summary>The server's admin-only settings have arrived; this peer is the server, so they are the ones it holds.</summary>
        public static void Synchronize(bool initial)
            => OnConfigurationSynchronized?.Invoke(null, new ConfigurationSynchronizationEventArgs());
    }

    public sealed class RenderManager
    {
        public sealed class RenderRequest
        {
            public GameObject Target { get; }
            public Quaternion Rotation = Quaternion.identity;
            public int Width = 128, Height = 128;
            public float ParticleSimulationTime;
            public bool UseCache = true;
            public RenderRequest(GameObject target) { Target = target; }
        }

        public static RenderManager Instance { get; } = new RenderManager();

        /// <summary>Nothing is drawn here: the icon is a blank sprite.</summary>
        public Sprite Render(RenderRequest request) => new Sprite { name = request.Target != null ? request.Target.name + "_icon" : "icon" };
    }

    public sealed class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();
        static GameObject _front;
        public Color ValheimOrange = new Color(1f, 0.631f, 0.235f);
        public Color ValheimBeige = new Color(0.848f, 0.807f, 0.7f);
        public Font AveriaSerifBold = new Font { name = "AveriaSerifLibre-Bold" };

        /// <summary>
        /// Always false here; Jotunn reports true when the game runs without graphics, as on a
        /// dedicated server.
        /// </summary>
        public static bool IsHeadless() => false;

        /// <summary>The canvas the mods draw their panels on, in front of the game's own.</summary>
        public static GameObject CustomGUIFront
        {
            get
            {
                if (_front == null) _front = new GameObject("CustomGUIFront", typeof(RectTransform));
                return _front;
            }
        }

        /// <summary>While a panel asks for it, the player takes no input.</summary>
        public static void BlockInput(bool block) => Player.InputBlocked = Math.Max(0, Player.InputBlocked + (block ? 1 : -1));

        static GameObject Ui(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = anchorMin; rt.anchorMax = anchorMax; rt.anchoredPosition = position;
            rt.sizeDelta = new Vector2(width, height);
            return go;
        }

        /// <summary>
        /// draggable is ignored and the panel is a bare Image here, while Jotunn's version gives it
        /// the wooden sprite and, when asked, a drag handler.
        /// </summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height, bool draggable)
        {
            var go = Ui("WoodPanel", parent, anchorMin, anchorMax, position, width, height);
            go.AddComponent<Image>();
            return go;
        }

        /// <summary>
        /// outline, outlineColor and addContentSizeFitter are ignored here; Jotunn adds an Outline
        /// and a ContentSizeFitter when they are set.
        /// </summary>
        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            var go = Ui("Text", parent, anchorMin, anchorMax, position, width, height);
            var t = go.AddComponent<Text>();
            t.text = text; t.font = font; t.fontSize = fontSize; t.color = color;
            return go;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width = 0f, float height = 0f)
        {
            var go = Ui("Button", parent, anchorMin, anchorMax, position, width, height);
            go.AddComponent<Image>();
            go.AddComponent<Button>();
            CreateText(text, go.transform, Vector2.zero, Vector2.one, Vector2.zero, AveriaSerifBold, 16, ValheimBeige, false, Color.black, width, height, false).name = "Text";
            return go;
        }

        /// <summary>
        /// placeholderText is ignored here, while Jotunn's version adds a placeholder text showing
        /// it.
        /// </summary>
        public GameObject CreateInputField(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, InputField.ContentType contentType = InputField.ContentType.Standard, string placeholderText = null, int fontSize = 16, float width = 0f, float height = 0f)
        {
            var go = Ui("InputField", parent, anchorMin, anchorMax, position, width, height);
            go.AddComponent<Image>();
            var field = go.AddComponent<InputField>();
            field.contentType = contentType;
            field.textComponent = CreateText("", go.transform, Vector2.zero, Vector2.one, Vector2.zero, AveriaSerifBold, fontSize, Color.white, false, Color.black, width, height, false).GetComponent<Text>();
            return go;
        }
    }
}
