// Stand-in for UnityEngine rendering: meshes, renderers, materials/shaders, textures, lights, cameras, canvases, LODs, primitives.
using System;
using System.Collections.Generic;
using System.Linq;
using HostStandIn;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine;

public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
public enum LightType { Spot, Directional, Point, Area }
public enum LightShadows { None, Hard, Soft }
public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
public enum FilterMode { Point, Bilinear, Trilinear }

public sealed class Mesh : Object
{
    Vector3[] verts = Array.Empty<Vector3>(), norms = Array.Empty<Vector3>();
    Vector2[] uvs = Array.Empty<Vector2>();
    int[] tris = Array.Empty<int>();
    internal int version;

    // Getters return copies, as Unity does; setting triangles recalculates the bounds.
    public Il2CppStructArray<Vector3> vertices { get => (Vector3[])verts.Clone(); set { verts = Copy(value); Touch(); } }
    public Il2CppStructArray<Vector3> normals { get => (Vector3[])norms.Clone(); set => norms = Copy(value); }
    public Il2CppStructArray<Vector2> uv { get => (Vector2[])uvs.Clone(); set => uvs = Copy(value); }
    public Il2CppStructArray<int> triangles { get => (int[])tris.Clone(); set { tris = Copy(value); RecalculateBounds(); Touch(); } }
    static T[] Copy<T>(Il2CppStructArray<T> a) where T : unmanaged => a == null ? Array.Empty<T>() : (T[])((T[])a).Clone();
    void Touch() { version++; Engine.Changed(); }

    internal Vector3[] RawVertices => verts;
    internal int[] RawTriangles => tris;
    /// <summary>
    /// Always true here, unlike Unity, where a mesh imported without read/write access reports
    /// false.
    /// </summary>
    public bool isReadable => true;
    public int subMeshCount { get; set; } = 1;
    public IndexFormat indexFormat { get; set; }
    public Bounds bounds { get; set; }

    public void RecalculateBounds()
    {
        if (verts.Length == 0) { bounds = default; return; }
        Vector3 mn = verts[0], mx = verts[0];
        foreach (var v in verts) { mn = Vector3.Min(mn, v); mx = Vector3.Max(mx, v); }
        bounds = new Bounds((mn + mx) * 0.5f, mx - mn);
    }

    // Area-weighted vertex normals.
    public void RecalculateNormals()
    {
        var n = new Vector3[verts.Length];
        for (int i = 0; i + 2 < tris.Length; i += 3)
        {
            var f = Vector3.Cross(verts[tris[i + 1]] - verts[tris[i]], verts[tris[i + 2]] - verts[tris[i]]);
            n[tris[i]] += f; n[tris[i + 1]] += f; n[tris[i + 2]] += f;
        }
        for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
        norms = n;
    }

    internal override Object CloneAsset() => new Mesh
    {
        name = name + "(Clone)", verts = verts, norms = norms, uvs = uvs, tris = tris, bounds = bounds, subMeshCount = subMeshCount, indexFormat = indexFormat
    };
}

public class Renderer : Component
{
    Material[] mats = Array.Empty<Material>();
    bool[] own = Array.Empty<bool>();

    public bool enabled { get; set; } = true;
    public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

    public Material sharedMaterial
    {
        get => mats.Length > 0 ? mats[0] : null;
        set { if (mats.Length == 0) { mats = new Material[1]; own = new bool[1]; } mats[0] = value; own[0] = false; }
    }
    public Il2CppReferenceArray<Material> sharedMaterials
    {
        get => (Material[])mats.Clone();
        set { mats = value == null ? Array.Empty<Material>() : value.ToArray(); own = new bool[mats.Length]; }
    }
    // The renderer's own copies of its materials, made on first use (as in Unity).
    public Material material
    {
        get { Own(0); return sharedMaterial; }
        set { sharedMaterial = value; own[0] = true; }
    }
    public Il2CppReferenceArray<Material> materials
    {
        get { for (int i = 0; i < mats.Length; i++) Own(i); return (Material[])mats.Clone(); }
        set { sharedMaterials = value; Array.Fill(own, true); }
    }
    void Own(int i)
    {
        if (i >= mats.Length || own[i] || mats[i] == null) return;
        mats[i] = new Material(mats[i]) { name = mats[i].name + " (Instance)" };
        own[i] = true;
    }

    internal virtual Mesh RenderMesh { get { var f = GetComponent<MeshFilter>(); return f == null ? null : f.sharedMesh; } }

    // World-space box around the mesh bounds (a point at the position when there is no mesh).
    public Bounds bounds
    {
        get
        {
            var m = RenderMesh;
            return m == null ? new Bounds(transform.position, Vector3.zero) : Physics.WorldBox(m.bounds, transform.localToWorldMatrix);
        }
    }
}

public class MeshRenderer : Renderer { }

public class SkinnedMeshRenderer : Renderer
{
    public Mesh sharedMesh { get; set; }
    internal override Mesh RenderMesh => sharedMesh;
}

public class MeshFilter : Component
{
    Mesh m;
    bool own;
    public Mesh sharedMesh { get => m; set { m = value; own = false; } }
    // The filter's own copy of its mesh, made on first use (as in Unity).
    public Mesh mesh
    {
        get { if (!own && m != null) { m = (Mesh)m.CloneAsset(); own = true; } return m; }
        set { m = value; own = true; }
    }
}

public sealed class Shader : Object
{
    static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();
    internal readonly HashSet<string> props;

    Shader(string name, string props) { this.name = name; this.props = new HashSet<string>(props.Split(' ')); }

    // The shared shaders the stand-in knows; null for any other name.
    public static Shader Find(string name)
    {
        if (known.TryGetValue(name ?? "", out var s) && s) return s;
        s = name switch
        {
            "Universal Render Pipeline/Lit" => new Shader(name, "_BaseColor _BaseMap _MainTex _Color _Metallic _Smoothness _Glossiness " +
                "_BumpMap _BumpScale _MetallicGlossMap _OcclusionMap _OcclusionStrength _EmissionMap _EmissionColor _ParallaxMap " +
                "_DetailAlbedoMap _DetailNormalMap _SpecGlossMap _SpecColor _Surface _Blend _SrcBlend _DstBlend _ZWrite _Cull _AlphaClip _Cutoff"),
            "Universal Render Pipeline/Unlit" => new Shader(name, "_BaseColor _BaseMap _MainTex _Surface _Blend _SrcBlend _DstBlend _ZWrite _Cull _AlphaClip _Cutoff"),
            "Standard" => new Shader(name, "_Color _MainTex _Cutoff _Glossiness _Metallic _MetallicGlossMap _BumpScale _BumpMap _ParallaxMap " +
                "_OcclusionStrength _OcclusionMap _EmissionColor _EmissionMap _DetailAlbedoMap _DetailNormalMap _Mode _SrcBlend _DstBlend _ZWrite"),
            _ => null
        };
        if (s != null) known[name] = s;
        return s;
    }

    /// <summary>
    /// Always 2000 in this stub, whatever the shader; in Unity a shader's queue comes from its
    /// Queue tag, so transparent or alpha-tested shaders report other values.
    /// </summary>
    public int renderQueue => 2000;
    internal static Color DefaultColor(string n) => n == "_EmissionColor" || n == "_SpecColor" ? Color.black : Color.white;
}

// A property bag; HasProperty answers for the shader's properties.
public class Material : Object
{
    Dictionary<string, Color> colors = new Dictionary<string, Color>();
    Dictionary<string, float> floats = new Dictionary<string, float>();
    Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
    Dictionary<string, Vector2> scales = new Dictionary<string, Vector2>();
    Dictionary<string, string> tags = new Dictionary<string, string>();
    HashSet<string> keywords = new HashSet<string>();
    int queue = -1;

    public Material(Shader shader) { this.shader = shader; }
    public Material(Material source)
    {
        name = source.name; shader = source.shader; queue = source.queue; doubleSidedGI = source.doubleSidedGI;
        colors = new Dictionary<string, Color>(source.colors);
        floats = new Dictionary<string, float>(source.floats);
        textures = new Dictionary<string, Texture>(source.textures);
        scales = new Dictionary<string, Vector2>(source.scales);
        tags = new Dictionary<string, string>(source.tags);
        keywords = new HashSet<string>(source.keywords);
    }

    public Shader shader { get; set; }
    string MainColor => HasProperty("_BaseColor") ? "_BaseColor" : "_Color";
    string MainTex => HasProperty("_BaseMap") ? "_BaseMap" : "_MainTex";
    public Color color { get => GetColor(MainColor); set => SetColor(MainColor, value); }
    public Texture mainTexture { get => GetTexture(MainTex); set => SetTexture(MainTex, value); }
    public Vector2 mainTextureScale { get => GetTextureScale(MainTex); set => SetTextureScale(MainTex, value); }
    public int renderQueue { get => queue >= 0 ? queue : shader == null ? 2000 : shader.renderQueue; set => queue = value; }
    public bool doubleSidedGI { get; set; }

    public bool HasProperty(string n) => shader != null && shader.props.Contains(n);
    public Color GetColor(string n) => colors.TryGetValue(n, out var c) ? c : Shader.DefaultColor(n);
    public void SetColor(string n, Color c) => colors[n] = c;
    public float GetFloat(string n) => floats.TryGetValue(n, out var f) ? f : 0f;
    public void SetFloat(string n, float f) => floats[n] = f;
    public int GetInt(string n) => (int)GetFloat(n);
    public void SetInt(string n, int i) => floats[n] = i;
    public Texture GetTexture(string n) => textures.TryGetValue(n, out var t) ? t : null;
    public void SetTexture(string n, Texture t) => textures[n] = t;
    public Vector2 GetTextureScale(string n) => scales.TryGetValue(n, out var v) ? v : Vector2.one;
    public void SetTextureScale(string n, Vector2 v) => scales[n] = v;
    public void SetOverrideTag(string tag, string value) => tags[tag] = value;
    /// <summary>
    /// searchFallbacks is ignored and only tags set through SetOverrideTag are found, unlike Unity,
    /// which also answers from the shader's own tags before falling back to an empty string.
    /// </summary>
    public string GetTag(string tag, bool searchFallbacks) => tags.TryGetValue(tag, out var v) ? v : "";
    public void EnableKeyword(string k) => keywords.Add(k);
    public void DisableKeyword(string k) => keywords.Remove(k);
    public bool IsKeywordEnabled(string k) => keywords.Contains(k);

    internal override Object CloneAsset() => new Material(this) { name = name + "(Clone)" };
}

public class Texture : Object
{
    public int width { get; internal set; }
    public int height { get; internal set; }
    public TextureWrapMode wrapMode { get; set; }
    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    public int anisoLevel { get; set; } = 1;
}

public class Texture2D : Texture
{
    internal Color[] pixels;

    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
    /// <summary>
    /// The mipChain argument is ignored in this stub, and no pixel storage is allocated, so pixels
    /// stays null until SetPixels is called.
    /// </summary>
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { this.width = width; this.height = height; format = textureFormat; }

    public TextureFormat format { get; }
    // The encoded image given to LoadImage, if any.
    public byte[] data { get; internal set; }
    public void SetPixels(Il2CppStructArray<Color> colors) => pixels = colors.ToArray();
    /// <summary>
    /// Empty in this stub: Unity uploads the pixels to the GPU here and may build mipmaps or drop
    /// the readable copy, but nothing changes here.
    /// </summary>
    public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    public bool LoadImage(Il2CppStructArray<byte> bytes) => ImageConversion.LoadImage(this, bytes);
}

public static class ImageConversion
{
    // Keeps the bytes; reads width and height from a PNG or JPEG header.
    public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data)
    {
        byte[] d = data;
        if (tex == null || d == null || d.Length == 0) return false;
        tex.data = d.ToArray();
        // Bytes that are neither PNG nor JPEG still return true with an 8x8 size in this stub,
        // unlike Unity, which returns false for data it cannot decode.
        int w = 8, h = 8;
        if (d.Length >= 24 && d[0] == 0x89 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G') { w = BE(d, 16, 4); h = BE(d, 20, 4); }
        else if (d.Length > 4 && d[0] == 0xFF && d[1] == 0xD8)
        {
            // Walk the JPEG segments to the first start-of-frame marker.
            for (int i = 2; i + 9 < d.Length;)
            {
                byte m = d[i + 1];
                if (d[i] != 0xFF || m == 0xFF) { i++; continue; }
                if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC) { h = BE(d, i + 5, 2); w = BE(d, i + 7, 2); break; }
                i += m == 0x01 || (m >= 0xD0 && m <= 0xD8) ? 2 : 2 + BE(d, i + 2, 2);
            }
        }
        tex.width = w; tex.height = h;
        return true;
    }

    static int BE(byte[] d, int at, int n) { int v = 0; for (int i = 0; i < n; i++) v = (v << 8) | d[at + i]; return v; }
}

public sealed class Light : Behaviour
{
    public LightType type { get; set; } = LightType.Point;
    public Color color { get; set; } = Color.white;
    public float intensity { get; set; } = 1f;
    public float range { get; set; } = 10f;
    public float spotAngle { get; set; } = 30f;
    public LightShadows shadows { get; set; }
}

public sealed class Camera : Behaviour
{
    // The first enabled camera on an active scene object tagged MainCamera, else the first enabled camera.
    public static Camera main
    {
        get
        {
            // Unity returns null when no enabled camera is tagged MainCamera. This stub instead
            // falls back to the first enabled camera found.
            Camera first = null;
            foreach (var c in FindObjectsOfType<Camera>())
            {
                if (!c.enabled) continue;
                if (c.go.tag == "MainCamera") return c;
                first ??= c;
            }
            return first;
        }
    }
}

public sealed class Canvas : Behaviour
{
    public RenderMode renderMode { get; set; }
    public int sortingOrder { get; set; }
}

public struct LOD
{
    public float screenRelativeTransitionHeight;
    public Renderer[] renderers;
    public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
    {
        this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
        this.renderers = renderers;
    }
}

public sealed class LODGroup : Component
{
    LOD[] lods = Array.Empty<LOD>();
    public bool enabled { get; set; } = true;
    public LOD[] GetLODs() => lods.Select(l => new LOD(l.screenRelativeTransitionHeight, l.renderers?.ToArray())).ToArray();
    public void SetLODs(LOD[] value) => lods = value?.Select(l => new LOD(l.screenRelativeTransitionHeight, l.renderers?.ToArray())).ToArray() ?? Array.Empty<LOD>();
}

// Built-in primitive meshes (shared, like Unity's) and the default material.
internal static class Primitives
{
    static Mesh cube, cylinder;
    static Material material;

    internal static GameObject Create(PrimitiveType type)
    {
        // Unity builds all six primitive types; this stub throws for spheres, capsules, planes and
        // quads.
        if (type != PrimitiveType.Cube && type != PrimitiveType.Cylinder) throw new NotSupportedException("The stand-in makes cubes and cylinders only.");
        var g = new GameObject(type.ToString());
        bool isCube = type == PrimitiveType.Cube;
        if (isCube && !cube) cube = Convex("Cube", Enumerable.Range(0, 8).Select(Physics.Shape.Corner).ToList(), Physics.Shape.cube.ToList());
        if (!isCube && !cylinder) cylinder = Cylinder(24);
        g.AddComponent<MeshFilter>().sharedMesh = isCube ? cube : cylinder;
        if (!material) material = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Default-Material" };
        g.AddComponent<MeshRenderer>().sharedMaterial = material;
        if (isCube) g.AddComponent<BoxCollider>(); else g.AddComponent<CapsuleCollider>();
        return g;
    }

    // 2 m tall along y, 1 m across: two rings and two cap centres.
    static Mesh Cylinder(int n)
    {
        var v = new List<Vector3>();
        var t = new List<int>();
        for (int i = 0; i < n; i++) v.Add(new Vector3(0.5f * Mathf.Cos(i * 2 * Mathf.PI / n), -1, 0.5f * Mathf.Sin(i * 2 * Mathf.PI / n)));
        for (int i = 0; i < n; i++) v.Add(v[i] + 2 * Vector3.up);
        v.Add(Vector3.down); v.Add(Vector3.up);
        for (int i = 0; i < n; i++)
        {
            int j = (i + 1) % n;
            t.AddRange(new[] { i, j, n + j, i, n + j, n + i, 2 * n, i, j, 2 * n + 1, n + i, n + j });
        }
        return Convex("Cylinder", v, t);
    }

    // A convex mesh around the origin, each triangle wound to face outwards (clockwise seen from outside).
    static Mesh Convex(string name, List<Vector3> v, List<int> t)
    {
        for (int i = 0; i < t.Count; i += 3)
        {
            Vector3 a = v[t[i]], b = v[t[i + 1]], c = v[t[i + 2]];
            if (Vector3.Dot(Vector3.Cross(b - a, c - a), a + b + c) < 0) (t[i + 1], t[i + 2]) = (t[i + 2], t[i + 1]);
        }
        var m = new Mesh { name = name, vertices = v.ToArray() };
        m.triangles = t.ToArray();
        m.RecalculateNormals();
        return m;
    }
}
