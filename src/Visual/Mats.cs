/*
 * Builds and caches the plugin's shared materials. Each named property or colour helper calls Get,
 * which creates a material once per id on the Standard shader. Get sets metallic and gloss where
 * the shader has them and attaches diffuse and normal textures from the plugin's assets. Glow adds
 * emission, and the Frame, Panel, Timber, Block and Trim helpers choose a material from an arena
 * material string. Materials and textures live in static dictionaries, so callers share the same
 * instances.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BattleArena.Core;
using BattleArena.UI;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BattleArena.Visual
{
    // Palette of wood, iron, bronze and gold trim, rope, leather and stone.
    // Valheim's Standard shader carries diffuse, normal and smoothness;
    // emission is added where a surface should glow.
    internal static class Mats
    {
        /// <summary>
        /// Keyed by id, and Piece entries use a piece_ prefix. Unity objects that have been
        /// destroyed compare equal to null, so such entries are rebuilt on the next request.
        /// </summary>
        static readonly Dictionary<string, Material> Cache = new Dictionary<string, Material>();
        /// <summary>
        /// Keyed by file name, and a failed load is stored as null so the file is not read again.
        /// </summary>
        static readonly Dictionary<string, Texture2D> Textures = new Dictionary<string, Texture2D>();
        public static Shader Standard
        {
            // Tries Shader.Find first, then the shader on the Hen prefab's first renderer if that
            // shader is Standard, then the legacy diffuse shader. Only a Standard shader that was
            // actually found is cached, so later calls keep retrying until one turns up.
            get
            {
                if (_standard == null) _standard = Shader.Find("Standard");
                if (_standard == null)
                {
                    var hen = PrefabManager.Instance?.GetPrefab("Hen");
                    var r = hen != null ? hen.GetComponentInChildren<Renderer>(true) : null;
                    if (r != null && r.sharedMaterial != null && r.sharedMaterial.shader.name == "Standard")
                        _standard = r.sharedMaterial.shader;
                }
                return _standard != null ? _standard : Shader.Find("Legacy Shaders/Diffuse");
            }
        }
        static Shader _standard;

        static readonly int MetallicId = Shader.PropertyToID("_Metallic");
        static readonly int GlossId = Shader.PropertyToID("_Glossiness");
        static readonly int BumpId = Shader.PropertyToID("_BumpMap");
        static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");

        public static Material Wood => Get("wood", "wood", new Color(0.62f, 0.45f, 0.30f), 0f, 0.12f);
        public static Material DarkWood => Get("darkwood", "wood", new Color(0.30f, 0.21f, 0.15f), 0f, 0.15f);
        public static Material Planks => Get("planks", "wood", new Color(0.55f, 0.40f, 0.27f), 0f, 0.10f);
        public static Material Iron => Get("iron", "metal", new Color(0.42f, 0.43f, 0.45f), 0.8f, 0.4f);
        public static Material BlackIron => Get("blackiron", "metal", new Color(0.20f, 0.21f, 0.23f), 0.75f, 0.35f);
        public static Material Bronze => Get("bronze", "metal", new Color(0.78f, 0.52f, 0.26f), 0.85f, 0.5f);
        public static Material Gold => Get("gold", "metal", new Color(0.95f, 0.76f, 0.30f), 0.9f, 0.7f);
        public static Material Rope => Get("rope", "rope", new Color(0.72f, 0.60f, 0.42f), 0f, 0.08f);
        public static Material Leather => Get("leather", "leather", new Color(0.50f, 0.33f, 0.20f), 0f, 0.3f);
        public static Material Stone => Get("stone", "stone", new Color(0.62f, 0.61f, 0.58f), 0f, 0.12f);
        public static Material Horn => Get("horn", null, new Color(0.88f, 0.82f, 0.66f), 0f, 0.6f);
        public static Material Glass => Get("glass", null, new Color(0.78f, 0.86f, 0.86f), 0.1f, 0.95f);
        public static Material Sand => Get("hourglass_sand", null, new Color(0.86f, 0.74f, 0.48f), 0f, 0.10f);
        // Darker timbers and the stones an arena can be built from.
        public static Material DarkPlanks => Get("darkplanks", "wood", new Color(0.26f, 0.18f, 0.13f), 0f, 0.15f);
        public static Material BlackWood => Get("blackwood", "wood", new Color(0.14f, 0.10f, 0.08f), 0f, 0.2f);
        public static Material Marble => Get("marble", "marble", Color.white, 0.05f, 0.7f);
        public static Material Grausten => Get("grausten", "grausten", Color.white, 0f, 0.15f);
        /// <summary>
        /// Glow runs on every access and re-sets the same emission on the cached material.
        /// </summary>
        public static Material Flametal => Glow(Get("flametal", "metal",
            new Color(0.95f, 0.58f, 0.28f), 0.9f, 0.6f), new Color(0.45f, 0.12f, 0.02f));
        // Timber that adapts to the arena material, so a marble floor is not
        // ringed in incongruous wood.
        public static Material Frame(string m) => m == "darkwood" ? BlackWood : ArenaPieces.IsStone(m) ? Block(m) : DarkWood;
        public static Material Panel(string m) => m == "darkwood" ? DarkPlanks : ArenaPieces.IsStone(m) ? Block(m) : Planks;
        public static Material Timber(string m) => m == "darkwood" ? DarkPlanks : Planks;
        public static Material Block(string m) => m == "marble" ? Marble : m == "grausten" ? Grausten : Stone;
        /// <summary>
        /// Marble arenas get gold trim, grausten gets glowing flametal, and everything else gets
        /// black iron.
        /// </summary>
        public static Material Trim(string m) =>
            m == "marble" ? Gold : m == "grausten" ? Flametal : BlackIron;
        // Glowing cyan crystal and a pale wood.
        public static Material Crystal => Glow(
            Get("crystal", null, new Color(0.55f, 0.90f, 1.0f), 0.1f, 0.95f),
            new Color(0.30f, 0.90f, 1.4f));
        public static Material Hazel => Get("hazel", "wood", new Color(0.55f, 0.47f, 0.38f), 0f, 0.2f);
        // A warm parchment sheet.
        public static Material Parchment => Get("parchment", "leather", new Color(0.93f, 0.86f, 0.70f), 0f, 0.15f);
        /// <summary>
        /// One material is made per RGB hex, so alpha is ignored and colours that round to the same
        /// 8-bit values share a material. For example, (1,0,0) is keyed as cloth_FF0000.
        /// </summary>
        public static Material Cloth(Color c) => Get("cloth_" + ColorUtility.ToHtmlStringRGB(c), "cloth", c, 0f, 0.12f);
        /// <summary>
        /// The emission is 60% of the base colour, so the ring glows in its own hue.
        /// </summary>
        public static Material Ring(Color c) => Glow(Get("ring_" + ColorUtility.ToHtmlStringRGB(c),
            null, c, 0f, 0.3f), c * 0.6f);

        // A piece's own material, taken from the live prefab. Snow and worn
        // variants are skipped.
        static Material Piece(string prefab, string key)
        {
            // Returns a copy of the first MeshRenderer material that passes the filter, so later
            // edits do not touch the prefab's own material. A null result is not cached, so a
            // missing prefab is searched again on each call.
            if (Cache.TryGetValue("piece_" + key, out var cached) && cached != null) return cached;
            var src = PrefabManager.Instance.GetPrefab(prefab);
            if (src == null) return null;
            foreach (var r in src.GetComponentsInChildren<MeshRenderer>(true))
            {
                var m = r.sharedMaterial;
                // The Contains checks are case-sensitive: Snow is checked in the shader name,
                // while worn and snow are checked in lowercase in the material name.
                if (m == null || m.shader == null || m.shader.name.Contains("Snow")
                    || m.name.Contains("worn") || m.name.Contains("snow")) continue;
                var own = new Material(m) { name = "BA_piece_" + key, hideFlags = HideFlags.DontUnloadUnusedAsset };
                Cache["piece_" + key] = own;
                return own;
            }
            return null;
        }

        static Material Get(string id, string tex, Color c, float metallic, float gloss)
        {
            if (Cache.TryGetValue(id, out var m) && m != null) return m;
            // DontUnloadUnusedAsset keeps the cached material from being removed when unused
            // assets are unloaded.
            m = new Material(Standard) { name = "BA_" + id, hideFlags = HideFlags.DontUnloadUnusedAsset, color = c };
            // The HasProperty guards cover the legacy diffuse fallback, which may lack these
            // properties.
            if (m.HasProperty(MetallicId)) m.SetFloat(MetallicId, metallic);
            if (m.HasProperty(GlossId)) m.SetFloat(GlossId, gloss);
            if (tex != null)
            {
                // Textures follow a naming convention: name_d.png is the diffuse in sRGB, and
                // name_n.png is the normal map, loaded as linear data.
                var d = Load(tex + "_d.png", false);
                if (d != null) m.mainTexture = d;
                var n = Load(tex + "_n.png", true);
                // The Standard shader samples the bump map only when the _NORMALMAP keyword is
                // enabled.
                if (n != null && m.HasProperty(BumpId)) { m.SetTexture(BumpId, n); m.EnableKeyword("_NORMALMAP"); }
            }
            Cache[id] = m;
            return m;
        }

        static Material Glow(Material m, Color emission)
        {
            // A material whose shader has no emission property, or a null material, is passed
            // through unchanged.
            if (m == null || !m.HasProperty(EmissionId)) return m;
            m.EnableKeyword("_EMISSION");
            m.SetColor(EmissionId, emission);
            // RealtimeEmissive lets the glow feed realtime global illumination.
            m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            return m;
        }

        // A texture from the plugin's assets, cached.
        public static Texture2D LoadTexture(string file) => Load(file, false);

        static Texture2D Load(string file, bool linear)
        {
            // A hit can also be a null stored from an earlier failed attempt.
            if (Textures.TryGetValue(file, out var cached)) return cached;
            Texture2D t = null;
            string path = BattleArenaPlugin.AssetPath(file);
            try
            {
                if (File.Exists(path))
                {
                    var bytes = File.ReadAllBytes(path);
                    // The 2x2 size is only a starting size, because loading the image resizes the
                    // texture. Mipmaps are on, and the linear flag is set for normal maps.
                    var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear)
                        { name = "BA_" + Path.GetFileNameWithoutExtension(file) };
                    tex.wrapMode = TextureWrapMode.Repeat;
                    tex.filterMode = FilterMode.Trilinear;
                    tex.anisoLevel = 4;
                    // If decoding fails, t stays null and the new texture is simply not kept.
                    if (AssetUtils.LoadImage(tex, bytes)) t = tex;
                }
            }
            catch (Exception e) { BattleArenaPlugin.Log.LogWarning($"Could not load {file}: {e.Message}"); }
            // Failures are cached as null too, whether the file was missing, undecodable or threw
            // an exception.
            Textures[file] = t;
            return t;
        }
    }
}
