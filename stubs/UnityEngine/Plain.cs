// Stand-in for the Unity engine's rendering, physics, audio and input types. Nothing is drawn,
// simulated or heard here: each keeps the data the mod gives it, and a sound that plays is shown.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Audio;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Keeps the data engine objects are given without drawing, simulating or playing anything:
    /// Shader.PropertyToID hands each new name the next id counting from one, Material stores
    /// colours, floats and textures under those ids, and Renderer.bounds runs the MeshFilter's
    /// vertices through the transform's matrix to build a world box.
    /// </summary>
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 }
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1 }
    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { MiddleLeft = 3, MiddleCenter = 4 }
    public enum AudioRolloffMode { Logarithmic, Linear }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public enum KeyCode
    {
        None = 0, Return = 13, Escape = 27, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51,
        A = 97, D = 100, E = 101, K = 107, JoystickButton1 = 331, KeypadEnter = 271, RightArrow = 275, LeftArrow = 276,
    }

    public struct LayerMask { }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>();
        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
            return id;
        }
        // The engine's built-in shaders are there by name.
        public static Shader Find(string name)
        {
            if (name != "Standard" && name != "Legacy Shaders/Diffuse" && !name.StartsWith("Sprites/") && !name.StartsWith("Unlit/")) return null;
            if (!Known.TryGetValue(name, out var s)) Known[name] = s = new Shader { name = name };
            return s;
        }
        // The Standard shader's properties; a legacy shader has a colour and a texture.
        internal bool Has(int id) => name == "Standard" || id == PropertyToID("_Color") || id == PropertyToID("_MainTex");
    }

    public class Material : Object
    {
        public Shader shader;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags;
        readonly Dictionary<int, object> _values = new Dictionary<int, object>();
        public readonly HashSet<string> Keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; globalIlluminationFlags = source.globalIlluminationFlags;
            foreach (var kv in source._values) _values[kv.Key] = kv.Value;
            Keywords.UnionWith(source.Keywords);
        }

        public Color color { get => GetColor(Shader.PropertyToID("_Color")); set => SetColor("_Color", value); }
        public Texture mainTexture { set => SetTexture(Shader.PropertyToID("_MainTex"), value); }
        public bool HasProperty(int id) => shader != null && shader.Has(id);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public void EnableKeyword(string k) => Keywords.Add(k);
        public void SetColor(int id, Color c) => _values[id] = c;
        public void SetColor(string name, Color c) => SetColor(Shader.PropertyToID(name), c);
        public Color GetColor(int id) => _values.TryGetValue(id, out var c) ? (Color)c : Color.white;
        public void SetFloat(int id, float v) => _values[id] = v;
        public void SetTexture(int id, Texture t) => _values[id] = t;
    }

    public class Texture : Object
    {
        public int width, height, anisoLevel;
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode;
    }

    public sealed class Texture2D : Texture
    {
        public readonly TextureFormat format;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height, format, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear)
        {
            this.width = width; this.height = height; this.format = format;
        }
        /// <summary>
        /// Apply and ReadPixels do nothing in this stub; in Unity, ReadPixels copies from the
        /// active render target into the texture and Apply uploads the pixels.
        /// </summary>
        public void Apply() { }
        public void ReadPixels(Rect source, int destX, int destY) { }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active;
        /// <summary>
        /// GetTemporary makes a new texture on each call and ReleaseTemporary does nothing, whereas
        /// Unity hands out and takes back textures from a pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format) => new RenderTexture { width = width, height = height };
        public static void ReleaseTemporary(RenderTexture t) { }
    }

    public sealed class Sprite : Object { }
    public sealed class Font : Object { }
    public sealed class RuntimeAnimatorController : Object { }

    public sealed class Mesh : Object
    {
        public IndexFormat indexFormat;
        public Vector3[] vertices = new Vector3[0];
        public Vector3[] normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public int[] triangles = new int[0];
        public int vertexCount => vertices.Length;
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetNormals(List<Vector3> n) => normals = n.ToArray();
        /// <summary>
        /// Only channel 0 is kept; Unity stores the other UV channels as well.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> u) { if (channel == 0) uv = u.ToArray(); }
        public void SetTriangles(List<int> t, int submesh, bool calculateBounds) => triangles = t.ToArray();
        public void RecalculateTangents() { }
    }

    public sealed class MeshFilter : Component { public Mesh sharedMesh; }

    public class Renderer : Component
    {
        public bool enabled = true, receiveShadows = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public Material[] sharedMaterials = new Material[0];
        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }
        // The world box of this object's mesh, or a point where it has none.
        public Bounds bounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                var m = transform.localToWorldMatrix;
                if (mesh == null || mesh.vertexCount == 0) return new Bounds(transform.position, Vector3.zero);
                var b = new Bounds(m.MultiplyPoint3x4(mesh.vertices[0]), Vector3.zero);
                foreach (var v in mesh.vertices) b.Encapsulate(new Bounds(m.MultiplyPoint3x4(v), Vector3.zero));
                return b;
            }
        }
    }

    public sealed class MeshRenderer : Renderer { }
    public sealed class SkinnedMeshRenderer : Renderer { }
    public sealed class ParticleSystemRenderer : Renderer { }
    public sealed class TrailRenderer : Renderer { }

    public sealed class LineRenderer : Renderer
    {
        public bool useWorldSpace = true;
        public float startWidth, endWidth;
        Vector3[] _points = new Vector3[0];
        public int positionCount { set => Array.Resize(ref _points, value); }
        public void SetPosition(int i, Vector3 p) => _points[i] = p;
    }

    public class Collider : Component { public bool enabled = true; }
    public sealed class BoxCollider : Collider { public Vector3 center, size = Vector3.one; }
    public sealed class CapsuleCollider : Collider { public float radius = 0.5f, height = 2f; }

    public sealed class Rigidbody : Component
    {
        public bool isKinematic;
        public Vector3 linearVelocity;
        /// <summary>
        /// Moves the transform at once; in Unity this sets the body's position and the transform
        /// follows after the next physics step.
        /// </summary>
        public Vector3 position { set => transform.position = value; }
    }

    public sealed class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
    }

    public sealed class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController;
        public AnimatorControllerParameter[] parameters = new AnimatorControllerParameter[0];
        readonly Dictionary<string, bool> _bools = new Dictionary<string, bool>();
        public bool GetBool(string name) => _bools.TryGetValue(name, out var b) && b;
        public void SetBool(string name, bool value) => _bools[name] = value;
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView = 65f;
        public RenderTexture targetTexture;
        /// <summary>
        /// Renders nothing, unlike Unity, where Render draws the camera's view into its target
        /// texture.
        /// </summary>
        public void Render() { }
    }

    public static class Graphics { public static void Blit(Texture source, RenderTexture dest) { } }
    public static class QualitySettings { public static int globalTextureMipmapLimit; }
    // A client with a screen: its graphics device is there, though nothing is drawn.
    public static class SystemInfo { public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Vulkan; }

    // No screen is drawn, so a screenshot writes nothing.
    public static class ScreenCapture { public static void CaptureScreenshot(string filename) { } }

    public sealed class AudioClip : Object
    {
        public int samples, channels, frequency;
        public float[] Data;
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, Data = new float[lengthSamples * channels] };
        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, Data, offsetSamples, Math.Min(data.Length, Data.Length - offsetSamples));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public AudioMixerGroup outputAudioMixerGroup;
        public AudioRolloffMode rolloffMode;
        public float volume = 1f, pitch = 1f, spatialBlend, dopplerLevel = 1f, minDistance = 1f, maxDistance = 500f;
        /// <summary>Nothing sounds: what plays is shown, with 3D for a fully spatial source.</summary>
        public void Play() => MessageHud.Print($"  sound {clip?.name} at {transform.position}{(spatialBlend >= 1f ? " 3D" : "")}");
    }

    public sealed class AudioListener : Behaviour { }
    /// <summary>
    /// Fixed at 48000 here; Unity reports the rate of the output device.
    /// </summary>
    public static class AudioSettings { public static int outputSampleRate => 48000; }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, Vulkan = 21 }
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.Audio
{
    public sealed class AudioMixerGroup : Object { }
    public sealed class AudioMixer : Object
    {
        public readonly List<AudioMixerGroup> Groups = new List<AudioMixerGroup>();
        /// <summary>The groups whose path starts so; every group lies under the root group, Master.</summary>
        public AudioMixerGroup[] FindMatchingGroups(string path) => Groups.Where(g => ("Master/" + g.name).StartsWith(path)).ToArray();
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager { }
}
