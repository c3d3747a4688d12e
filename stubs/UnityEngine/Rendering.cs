// Stand-in for the Unity engine: renderers, materials, property blocks and textures holding real
// pixel arrays (no drawing: a flat, unrendered world).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32, ARGB32, RGB24 }
    public enum RenderTextureFormat { ARGB32, Default }

    public sealed class Camera : Behaviour
    {
        /// <summary>
        /// Returns the first enabled camera of any kind, whereas Unity's Camera.main also requires
        /// the MainCamera tag.
        /// </summary>
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled);
    }

    /// <summary>
    /// Shader.Find never returns null here, even for an unknown name, whereas Unity returns null
    /// for a shader it cannot find.
    /// </summary>
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        internal readonly string[] Properties;
        private Shader(string name, string[] properties) { this.name = name; Properties = properties; }
        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
            return id;
        }
        /// <summary>Every shader here has a main colour and a main texture.</summary>
        public static Shader Find(string name) => new Shader(name, new[] { "_Color", "_MainTex" });
    }

    public class Material : Object
    {
        private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
        public Material(Shader shader) { foreach (string p in shader.Properties) m_values[Shader.PropertyToID(p)] = null; color = Color.white; }
        public Material(Material source) { name = source.name; foreach (var pair in source.m_values) m_values[pair.Key] = pair.Value; }
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => m_values.ContainsKey(nameID);
        public Color color
        {
            get => m_values.TryGetValue(Shader.PropertyToID("_Color"), out object c) && c is Color color ? color : Color.white;
            set { if (HasProperty("_Color")) m_values[Shader.PropertyToID("_Color")] = value; }
        }
        public Texture mainTexture
        {
            get => m_values.TryGetValue(Shader.PropertyToID("_MainTex"), out object t) ? t as Texture : null;
            set { if (HasProperty("_MainTex")) m_values[Shader.PropertyToID("_MainTex")] = value; }
        }
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
        public void Clear() => m_values.Clear();
        public void SetColor(int nameID, Color value) => m_values[nameID] = value;
        public void SetTexture(int nameID, Texture value) => m_values[nameID] = value;
        public Texture GetTexture(int nameID) => m_values.TryGetValue(nameID, out object t) ? t as Texture : null;
        internal void CopyFrom(MaterialPropertyBlock other) { m_values.Clear(); foreach (var pair in other.m_values) m_values[pair.Key] = pair.Value; }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        private Material[] m_shared = new Material[0];
        private Material[] m_instances;
        private Dictionary<int, MaterialPropertyBlock> m_blocks = new Dictionary<int, MaterialPropertyBlock>();
        public Material[] sharedMaterials { get => (Material[])m_shared.Clone(); set { m_shared = (Material[])value.Clone(); m_instances = null; } }
        /// <summary>The first read makes this renderer's own copies of its shared materials.</summary>
        public Material[] materials
        {
            get { if (m_instances == null) m_shared = m_instances = m_shared.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray(); return (Material[])m_instances.Clone(); }
            set { m_shared = m_instances = (Material[])value.Clone(); }
        }
        public Material material { get => materials.FirstOrDefault(); set => materials = new[] { value }; }
        /// <summary>
        /// No culling is done: the renderer counts as visible whenever it is enabled, active and
        /// some main camera exists, whereas Unity reports whether a camera actually renders it.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy && Camera.main != null;
        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (m_blocks.TryGetValue(materialIndex, out MaterialPropertyBlock stored)) properties.CopyFrom(stored); else properties.Clear();
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            var copy = new MaterialPropertyBlock(); copy.CopyFrom(properties); m_blocks[materialIndex] = copy;
        }
        internal override void OnCloned() { m_blocks = new Dictionary<int, MaterialPropertyBlock>(m_blocks); m_instances = null; }
    }

    public sealed class MeshRenderer : Renderer { }
    public sealed class SkinnedMeshRenderer : Renderer { }
    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;
        public int sortingOrder;
    }

    public class Texture : Object
    {
        internal Color[] m_pixels = new Color[0];
        public int width { get; internal set; }
        public int height { get; internal set; }
        internal void Resize(int w, int h) { width = w; height = h; m_pixels = new Color[w * h]; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height) => Resize(width, height);
        /// <summary>
        /// The format and mip flag are ignored and pixels are stored as float colours, so values
        /// round-trip without the 8-bit rounding that Unity's RGBA32 applies.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) => Resize(width, height);
        public Color[] GetPixels() => (Color[])m_pixels.Clone();
        public void SetPixels(Color[] colors) { if (colors.Length != m_pixels.Length) throw new ArgumentException("pixel count"); m_pixels = (Color[])colors.Clone(); }
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
        /// <summary>Copies pixels from the active render texture into this texture.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            // Throws when no render texture is active, whereas Unity reads from the screen
            // instead; pixels that fall outside either texture are silently skipped.
            RenderTexture active = RenderTexture.active ?? throw new InvalidOperationException("No active render texture");
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < active.width && sy < active.height && dx < width && dy < height) m_pixels[dy * width + dx] = active.m_pixels[sy * active.width + sx];
                }
        }
    }

    public sealed class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> Pool = new List<RenderTexture>();
        public static RenderTexture active { get; set; }
        private RenderTexture(int w, int h) { Resize(w, h); }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            // The pool matches on size alone; the depth and format arguments are ignored, unlike
            // Unity's pool.
            RenderTexture texture = Pool.FirstOrDefault(t => t.width == width && t.height == height);
            if (texture != null) Pool.Remove(texture); else texture = new RenderTexture(width, height);
            return texture;
        }
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null && !Pool.Contains(temp)) Pool.Add(temp); }
    }

    public static class Graphics
    {
        /// <summary>Copies the source pixels into the destination, resampled to its size.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // Samples the nearest pixel by integer division with no filtering, and leaves
            // RenderTexture.active unchanged, whereas Unity's Blit makes dest the active target.
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.m_pixels[y * dest.width + x] = source.m_pixels[(y * source.height / dest.height) * source.width + x * source.width / dest.width];
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Bounds bounds { get; private set; }
        /// <summary>
        /// The pivot is ignored and bounds are always centred at the origin, whereas Unity offsets
        /// them by the pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect, bounds = new Bounds(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f)) };
    }

    public static class ImageConversion
    {
        /// <summary>Decodes an 8-bit, non-interlaced PNG (grey, RGB, palette or RGBA) into the texture.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            // Only 8-bit non-interlaced PNG is read, and anything else returns false, whereas
            // Unity also loads JPEG and other bit depths; tRNS is applied only to palette images.
            try
            {
                int width = 0, height = 0, colorType = 0; byte[] palette = null, alpha = null;
                var idat = new MemoryStream();
                for (int at = 8; at + 8 <= data.Length;)
                {
                    int length = BigEndian(data, at); string type = System.Text.Encoding.ASCII.GetString(data, at + 4, 4); int body = at + 8;
                    if (type == "IHDR")
                    {
                        width = BigEndian(data, body); height = BigEndian(data, body + 4); colorType = data[body + 9];
                        if (data[body + 8] != 8 || data[body + 12] != 0) return false;
                    }
                    else if (type == "PLTE") palette = data.Skip(body).Take(length).ToArray();
                    else if (type == "tRNS") alpha = data.Skip(body).Take(length).ToArray();
                    else if (type == "IDAT") idat.Write(data, body, length);
                    at = body + length + 4;
                }
                int channels = colorType switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => throw new InvalidDataException() };
                idat.Position = 0;
                var raw = new MemoryStream(); using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.CopyTo(raw);
                byte[] bytes = raw.ToArray(); int stride = width * channels; var previous = new byte[stride]; var line = new byte[stride];
                tex.Resize(width, height);
                for (int y = 0; y < height; y++)
                {
                    int filter = bytes[y * (stride + 1)]; Array.Copy(bytes, y * (stride + 1) + 1, line, 0, stride);
                    for (int i = 0; i < stride; i++)
                    {
                        int left = i >= channels ? line[i - channels] : 0, up = previous[i], upLeft = i >= channels ? previous[i - channels] : 0;
                        int p = left + up - upLeft, pa = Math.Abs(p - left), pb = Math.Abs(p - up), pc = Math.Abs(p - upLeft);
                        int predictor = filter switch { 1 => left, 2 => up, 3 => (left + up) / 2, 4 => pa <= pb && pa <= pc ? left : pb <= pc ? up : upLeft, _ => 0 };
                        line[i] = (byte)(line[i] + predictor);
                    }
                    for (int x = 0; x < width; x++)
                    {
                        int o = x * channels; byte r, g, b, a = 255;
                        switch (colorType)
                        {
                            case 3: int index = line[o]; r = palette[index * 3]; g = palette[index * 3 + 1]; b = palette[index * 3 + 2]; if (alpha != null && index < alpha.Length) a = alpha[index]; break;
                            case 0: case 4: r = g = b = line[o]; if (colorType == 4) a = line[o + 1]; break;
                            default: r = line[o]; g = line[o + 1]; b = line[o + 2]; if (colorType == 6) a = line[o + 3]; break;
                        }
                        // PNG rows run top-down; texture rows run bottom-up.
                        tex.m_pixels[(height - 1 - y) * width + x] = new Color(r / 255f, g / 255f, b / 255f, a / 255f);
                    }
                    (previous, line) = (line, previous);
                }
                return true;
            }
            catch (Exception) { return false; }
        }
        private static int BigEndian(byte[] data, int at) => (data[at] << 24) | (data[at + 1] << 16) | (data[at + 2] << 8) | data[at + 3];
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}
