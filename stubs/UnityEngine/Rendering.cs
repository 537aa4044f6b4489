// Stand-in for Unity's rendering types: plain data holders that keep what is set on them so it
// can be read back. Nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Meshes, textures, materials, property blocks, renderers, lights and cameras keep their
    /// values in fields and dictionaries. The only checks left are on raw texture data size, on the
    /// shader names Find accepts, and on which camera counts as main.
    /// </summary>
    public enum TextureFormat { RGBA32 = 4, BGRA32 = 14, DXT1 = 10, DXT5 = 12, BC7 = 25 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Color[] colors { get; set; } = new Color[0];
        public int[] triangles { get; set; } = new int[0];
        public int vertexCount => vertices.Length;
        /// <summary>
        /// Bounds change here only through RecalculateBounds or Copy, while Unity recalculates them
        /// whenever vertices are assigned.
        /// </summary>
        public Vector3 boundsMin { get; private set; }
        public Vector3 boundsMax { get; private set; }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { boundsMin = boundsMax = Vector3.zero; return; }
            Vector3 lo = vertices[0], hi = vertices[0];
            foreach (Vector3 v in vertices)
            {
                lo = new Vector3(Math.Min(lo.x, v.x), Math.Min(lo.y, v.y), Math.Min(lo.z, v.z));
                hi = new Vector3(Math.Max(hi.x, v.x), Math.Max(hi.y, v.y), Math.Max(hi.z, v.z));
            }
            boundsMin = lo; boundsMax = hi;
        }

        internal Mesh Copy()
        {
            Mesh m = new Mesh { name = name + "(Clone)", vertices = (Vector3[])vertices.Clone(), normals = (Vector3[])normals.Clone(),
                colors = (Color[])colors.Clone(), triangles = (int[])triangles.Clone() };
            m.RecalculateBounds();
            return m;
        }
    }

    public class Shader : Object
    {
        // The game's own shaders; others aren't in a KSP build.
        static readonly string[] game = {
            "KSP/Diffuse", "KSP/Unlit", "KSP/Emissive/Diffuse", "KSP/Alpha/Translucent", "KSP/Alpha/Unlit Transparent",
            "KSP/Alpha/Cutoff", "KSP/Particles/Additive", "KSP/Particles/Alpha Blended" };
        static readonly Dictionary<string, Shader> loaded = new Dictionary<string, Shader>();

        public static Shader Find(string name)
        {
            if (Array.IndexOf(game, name) < 0) return null;
            if (!loaded.TryGetValue(name, out Shader s)) loaded[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Texture2D : Object
    {
        byte[] data = new byte[0];
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear)
        {
            this.width = width; this.height = height; this.format = format;
            mipmapCount = 1;
            if (mipChain)
                for (int w = width, h = height; w > 1 || h > 1; w = Math.Max(1, w / 2), h = Math.Max(1, h / 2)) mipmapCount++;
        }
        public int width { get; }
        public int height { get; }
        public TextureFormat format { get; }
        public int mipmapCount { get; }
        public bool isReadable { get; private set; } = true;
        public TextureWrapMode wrapMode { get; set; }

        // As in Unity, the data must cover every level of the texture.
        public void LoadRawTextureData(byte[] raw)
        {
            long need = 0;
            int block = format == TextureFormat.DXT1 ? 8 : format == TextureFormat.RGBA32 || format == TextureFormat.BGRA32 ? 0 : 16;
            for (int i = 0, w = width, h = height; i < mipmapCount; i++, w = Math.Max(1, w / 2), h = Math.Max(1, h / 2))
                need += block > 0 ? (long)((w + 3) / 4) * ((h + 3) / 4) * block : (long)w * h * 4;
            if (raw.Length < need) throw new Exception("LoadRawTextureData: not enough data provided (will result in overread).");
            data = (byte[])raw.Clone();
        }
        public byte[] GetRawTextureData() => data;
        /// <summary>
        /// updateMipmaps is ignored. GetRawTextureData still returns the data after the texture is
        /// made unreadable, where Unity throws.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) isReadable = false; }
    }

    public class Material : Object
    {
        readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        readonly Dictionary<string, Vector2> offsets = new Dictionary<string, Vector2>();
        public Material(Shader shader) { this.shader = shader; name = shader.name; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name;
            textures = new Dictionary<string, Texture2D>(source.textures);
            colors = new Dictionary<string, Color>(source.colors);
            offsets = new Dictionary<string, Vector2>(source.offsets);
        }
        public Shader shader { get; set; }
        public void SetTexture(string prop, Texture2D t) => textures[prop] = t;
        public Texture2D GetTexture(string prop) => textures.TryGetValue(prop, out Texture2D t) ? t : null;
        public void SetColor(string prop, Color c) => colors[prop] = c;
        public Color GetColor(string prop) => colors.TryGetValue(prop, out Color c) ? c : new Color(0, 0, 0, 0);
        public void SetTextureOffset(string prop, Vector2 o) => offsets[prop] = o;
        public Vector2 GetTextureOffset(string prop) => offsets.TryGetValue(prop, out Vector2 o) ? o : new Vector2(0, 0);
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        internal readonly Dictionary<string, Vector4> vectors = new Dictionary<string, Vector4>();
        public void SetColor(string prop, Color c) => colors[prop] = c;
        public void SetVector(string prop, Vector4 v) => vectors[prop] = v;
        public void Clear() { colors.Clear(); vectors.Clear(); }
        public Color GetColor(string prop) => colors.TryGetValue(prop, out Color c) ? c : new Color(0, 0, 0, 0);
        public Vector4 GetVector(string prop) => vectors.TryGetValue(prop, out Vector4 v) ? v : new Vector4(0, 0, 0, 0);
        internal void CopyTo(MaterialPropertyBlock into)
        {
            foreach (var kv in colors) into.colors[kv.Key] = kv.Value;
            foreach (var kv in vectors) into.vectors[kv.Key] = kv.Value;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        MaterialPropertyBlock block;
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        /// <summary>
        /// This defaults to Off here, while Unity's renderers cast shadows (On) by default.
        /// </summary>
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; } = true;
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
        // The block's values are copied in, as Unity does.
        public void SetPropertyBlock(MaterialPropertyBlock b)
        {
            block = b == null ? null : new MaterialPropertyBlock();
            b?.CopyTo(block);
        }
        public bool HasPropertyBlock() => block != null;
        public void GetPropertyBlock(MaterialPropertyBlock into)
        {
            into.Clear();
            block?.CopyTo(into);
        }
    }

    public class MeshRenderer : Renderer { }

    public class Light : Behaviour
    {
        public LightType type { get; set; }
        public LightShadows shadows { get; set; }
        public Color color { get; set; }
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
    }

    public class Camera : Behaviour
    {
        static readonly List<Camera> all = new List<Camera>();
        public Camera() { all.Add(this); }
        // The first live, enabled camera stands for the one tagged MainCamera.
        public static Camera main
        {
            get
            {
                all.RemoveAll(c => c == null);
                return all.Find(c => c.enabled && c.gameObject.activeInHierarchy);
            }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace Unity.Collections
{
    public enum Allocator { Temp, TempJob, Persistent }

    // A native array held in managed memory: created until disposed.
    public struct NativeArray<T> : IDisposable where T : struct
    {
        T[] items;
        public NativeArray(T[] array, Allocator allocator) { items = (T[])array.Clone(); }
        public bool IsCreated => items != null;
        public int Length => items.Length;
        public T[] ToArray()
        {
            if (items == null) throw new ObjectDisposedException("NativeArray");
            return (T[])items.Clone();
        }
        public void Dispose() { items = null; }
    }
}
