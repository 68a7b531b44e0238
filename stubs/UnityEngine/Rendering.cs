// Stand-in for Unity's rendering types (UnityEngine.CoreModule): renderers, meshes, materials,
// shaders, textures kept as pixel arrays on the CPU, render textures, Graphics.Blit and cameras.
// Not the engine: nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }
}

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Material sharedMaterial { get => sharedMaterials.FirstOrDefault(); set => sharedMaterials = new[] { value }; }
        /// <summary>
        /// In Unity, reading material gives the renderer its own copy of the shared material. The
        /// stub returns the shared one, so a change shows on every renderer that uses it.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Bounds localBounds { get; set; }
        public Bounds bounds => transform.WorldBounds(localBounds.center, localBounds.size);
    }

    public class MeshRenderer : Renderer { }
    public class LineRenderer : Renderer { }
    public class TrailRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }
    public class SpriteRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        private readonly Dictionary<int, float> _weights = new Dictionary<int, float>();
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public Mesh sharedMesh { get; set; }
        public float GetBlendShapeWeight(int index) => _weights.TryGetValue(index, out var w) ? w : 0f;
        public void SetBlendShapeWeight(int index, float value) { _weights[index] = value; }
    }

    public class Mesh : Object
    {
        private readonly List<string> _shapes = new List<string>();
        public Bounds bounds { get; set; }
        public int blendShapeCount => _shapes.Count;
        public string GetBlendShapeName(int index) => _shapes[index];
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            if (!_shapes.Contains(shapeName)) _shapes.Add(shapeName);
        }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>();

        /// <summary>Every shader name is known to the stand-in; the same name gives the same shader.</summary>
        public static Shader Find(string name)
        {
            if (!Known.TryGetValue(name, out var s)) Known[name] = s = new Shader { name = name };
            return s;
        }
    }

    /// <summary>Values are kept by property name; a property exists once it is set.</summary>
    public class Material : Object
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        private readonly HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public bool HasProperty(string name) => _values.ContainsKey(name);
        public void SetColor(string name, Color value) { _values[name] = value; }
        public Color GetColor(string name) => _values.TryGetValue(name, out var v) && v is Color c ? c : default;
        public void SetFloat(string name, float value) { _values[name] = value; }
        public void SetTexture(string name, Texture value) { _values[name] = value; }
        public Texture GetTexture(string name) => _values.TryGetValue(name, out var v) ? v as Texture : null;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public void EnableKeyword(string keyword) { _keywords.Add(keyword); }
    }

    /// <summary>A texture's pixels, row by row from the bottom, sampled with clamping.</summary>
    public class Texture : Object
    {
        internal Color[] pixels;

        protected Texture(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public int width { get; }
        public int height { get; }

        internal Color Texel(int x, int y) => pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];

        internal Color Sample(float u, float v)
        {
            float x = u * width - 0.5f, y = v * height - 0.5f;
            int x0 = (int)MathF.Floor(x), y0 = (int)MathF.Floor(y);
            float fx = x - x0, fy = y - y0;
            return Color.Lerp(Color.Lerp(Texel(x0, y0), Texel(x0 + 1, y0), fx),
                Color.Lerp(Texel(x0, y0 + 1), Texel(x0 + 1, y0 + 1), fx), fy);
        }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : base(width, height) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : base(width, height) { }

        public bool isReadable { get; private set; } = true;

        public Color GetPixel(int x, int y) { CheckReadable(); return Texel(x, y); }
        public Color GetPixelBilinear(float u, float v) { CheckReadable(); return Sample(u, v); }
        public void SetPixels(Color[] colors) { CheckReadable(); Array.Copy(colors, pixels, pixels.Length); }

        /// <summary>Copies a region of RenderTexture.active into this texture.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            // Unity reads from the screen when no render texture is active. The stub throws
            // instead.
            var src = RenderTexture.active ?? throw new InvalidOperationException("ReadPixels: no active render texture");
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    pixels[(destY + y) * width + destX + x] = src.Texel((int)source.x + x, (int)source.y + y);
        }

        public void Apply() { }

        /// <summary>makeNoLongerReadable leaves the pixels to the GPU only: the CPU reads then fail.</summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) isReadable = false; }

        private void CheckReadable()
        {
            if (!isReadable) throw new InvalidOperationException("Texture '" + name + "' is not readable");
        }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) : base(width, height) { }
        public static RenderTexture active { get; set; }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) => new RenderTexture(width, height, depthBuffer);
        public static void ReleaseTemporary(RenderTexture temp) { Destroy(temp); }
    }

    public static class Graphics
    {
        /// <summary>Each texel of dest samples source at offset + scale * its UV: the scaled region, stretched.</summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            // Unity's Blit leaves dest as RenderTexture.active. The stub does not change active,
            // so a ReadPixels after a Blit needs active set by the caller.
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = source.Sample(offset.x + scale.x * (x + 0.5f) / dest.width, offset.y + scale.y * (y + 0.5f) / dest.height);
        }
    }

    /// <summary>
    /// Camera.main here ignores tags, unlike Unity, which also requires the MainCamera tag.
    /// </summary>
    public class Camera : Behaviour
    {
        /// <summary>The first enabled camera on an active object.</summary>
        public static Camera main => FindObjectsOfType<Camera>(false).FirstOrDefault(c => c.enabled);
    }
}
