// Stand-in for UnityEngine rendering (Renderer, Material, Shader, textures, sprites, Light, Camera, primitives,
// ImageConversion) and UnityEngine.Rendering: plain code written for this project that lets the plug-in run outside
// Unity; it is not Unity. Nothing is drawn: objects keep the values set on them.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public enum PrimitiveType { Sphere, Cylinder = 2, Cube }
    public enum LightType { Point = 2 }
    public enum LightShadows { None }
    public enum LightRenderMode { ForceVertex = 2 }
    public enum FilterMode { Bilinear = 1 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGBA32 = 4 }

    // One shader per name; every shader has the usual Standard shader properties.
    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> byName = new Dictionary<string, Shader>();
        Shader(string name) { this.name = name; }

        public static Shader Find(string name)
        {
            name ??= "";
            // Unlike Unity, whose Shader.Find gives null for a name with no shader, this stub
            // makes and caches a shader for any name, including null and empty.
            if (!byName.TryGetValue(name, out var s) || s.destroyed) byName[name] = s = new Shader(name);
            return s;
        }
    }

    public class Material : Object
    {
        static readonly HashSet<string> standardProperties = new HashSet<string>
        {
            "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_GlossMapScale", "_Metallic", "_MetallicGlossMap", "_BumpScale",
            "_BumpMap", "_Parallax", "_ParallaxMap", "_OcclusionStrength", "_OcclusionMap", "_EmissionColor", "_EmissionMap",
            "_DetailMask", "_DetailAlbedoMap", "_DetailNormalMap", "_DetailNormalMapScale", "_Mode", "_SrcBlend", "_DstBlend",
            "_ZWrite", "_SmoothnessTextureChannel", "_SpecularHighlights", "_GlossyReflections", "_UVSec",
        };
        readonly Dictionary<string, Color> colors;
        readonly Dictionary<string, float> floats;

        /// <summary>
        /// The shader argument is ignored and no shader is kept, whereas a Unity material uses the
        /// shader it is given.
        /// </summary>
        public Material(Shader shader)
        {
            colors = new Dictionary<string, Color> { ["_Color"] = Color.white, ["_EmissionColor"] = Color.black };
            floats = new Dictionary<string, float>();
        }

        public bool HasProperty(string name) => standardProperties.Contains(name) || colors.ContainsKey(name) || floats.ContainsKey(name);
        public void SetColor(string name, Color value) => colors[name] = value;
        public void SetFloat(string name, float value) => floats[name] = value;
        /// <summary>
        /// Keywords are dropped here, while Unity records them on the material.
        /// </summary>
        public void EnableKeyword(string keyword) { }
        public void DisableKeyword(string keyword) { }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public Material sharedMaterial { get; set; }
    }

    public class MeshRenderer : Renderer { }

    public class ParticleSystem : Component
    {
        public void Play() { }
    }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public class Texture2D : Texture
    {
        static Texture2D white;

        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height) { }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white is null || white.destroyed) white = new Texture2D(4, 4) { name = "UnityWhite" };
                return white;
            }
        }
    }

    public static class ImageConversion
    {
        static readonly byte[] pngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        // Reads the size from the PNG's IHDR chunk (the pixels are not decoded); false for data that is not a PNG.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            // Only PNG data loads here; Unity's LoadImage also reads JPG, which gives false in
            // this stub. markNonReadable is ignored.
            if (tex is null || data == null || data.Length < 24) return false;
            for (int i = 0; i < 8; i++) if (data[i] != pngSignature[i]) return false;
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            tex.width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            tex.height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return true;
        }
    }

    public class Sprite : Object
    {
        /// <summary>
        /// All arguments are ignored, whereas Unity builds the sprite from the texture, rect and
        /// pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite();
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public LightRenderMode renderMode { get; set; }
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Always null here, while Unity gives the first enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main => null;
    }

    // GameObject.CreatePrimitive: the object Unity makes, with its mesh, renderer and collider.
    static class Primitives
    {
        static Material standard;

        internal static GameObject Create(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            if (standard is null || standard.destroyed) standard = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            go.AddComponent<MeshRenderer>().sharedMaterial = standard;
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
            }
            return go;
        }
    }
}
