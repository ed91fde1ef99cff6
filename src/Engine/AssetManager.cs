using System.Numerics;
using Silk.NET.OpenGL;
using SharpGLTF.Schema2;
using TextureWrapMode = Silk.NET.OpenGL.TextureWrapMode;
using StbImageSharp;

namespace PelvaLio.Engine;

/// <summary>
/// Loads textures, GLB models and text data from assets/, on disk or embedded.
/// </summary>
public class AssetManager : IDisposable
{
    private readonly GL _gl;
    private readonly string _assetBase;
    private readonly ResourceLoader _resources;
    private readonly List<uint> _textures = new();

    public TextDataManager TextData { get; }

    public AssetManager(GL gl, string assetBase, ResourceLoader resources)
    {
        _gl = gl;
        _assetBase = assetBase;
        _resources = resources;
        // GetString already looked on disk, so the path form only stands for a missing file,
        // which TextDataManager reads as empty texts.
        var json = _resources.GetString("assets/text.json");
        TextData = json != null
            ? new TextDataManager(gl, json, fromString: true)
            : new TextDataManager(gl, Path.Combine(assetBase, "text.json"));
    }

    /// <summary>
    /// Throws when the file is missing or cannot be decoded; every caller catches and goes on
    /// without the texture.
    /// </summary>
    public uint LoadTexture(string path, bool repeat = true, bool linear = true, bool processGreenToTransparent = false)
    {
        var bytes = _resources.GetBytes("assets/" + path)
            ?? throw new FileNotFoundException($"Texture not found: {Path.Combine(_assetBase, path)}");
        var image = ImageResult.FromMemory(bytes, ColorComponents.RedGreenBlueAlpha);
        if (processGreenToTransparent)
        {
            var px = image.Data;
            for (int i = 0; i < px.Length; i += 4)
            {
                // Green-screen key: green well above both red and blue.
                if (px[i + 1] > px[i] + 60 && px[i + 1] > px[i + 2] + 60)
                    px[i + 3] = 0;
            }
        }
        return Upload(image, repeat, linear);
    }

    /// <summary>
    /// All primitives of the default scene in world space, as one mesh centred and scaled into
    /// the -1..1 cube of PrimitiveMeshes. Null when the file is missing or unreadable.
    /// </summary>
    public MeshData? LoadModel(GL gl, string file)
    {
        var model = ReadModel(file);
        if (model == null) return null;
        try
        {
            var vertices = new List<float>();
            var indices = new List<uint>();
            var min = new Vector3(float.MaxValue);
            var max = new Vector3(float.MinValue);
            foreach (var node in Node.Flatten(model.DefaultScene))
            {
                if (node.Mesh == null) continue;
                var world = node.WorldMatrix;
                foreach (var prim in node.Mesh.Primitives)
                {
                    var positions = prim.GetVertexAccessor("POSITION")?.AsVector3Array();
                    if (positions == null) continue;
                    var normals = prim.GetVertexAccessor("NORMAL")?.AsVector3Array();
                    var uvs = prim.GetVertexAccessor("TEXCOORD_0")?.AsVector2Array();
                    uint baseIndex = (uint)(vertices.Count / 8);
                    for (int i = 0; i < positions.Count; i++)
                    {
                        var p = Vector3.Transform(positions[i], world);
                        var n = normals != null ? Vector3.Normalize(Vector3.TransformNormal(normals[i], world)) : Vector3.UnitY;
                        var uv = uvs != null ? uvs[i] : Vector2.Zero;
                        vertices.AddRange(new[] { p.X, p.Y, p.Z, n.X, n.Y, n.Z, uv.X, uv.Y });
                        min = Vector3.Min(min, p);
                        max = Vector3.Max(max, p);
                    }
                    foreach (var (a, b, c) in prim.GetTriangleIndices())
                    {
                        indices.Add(baseIndex + (uint)a);
                        indices.Add(baseIndex + (uint)b);
                        indices.Add(baseIndex + (uint)c);
                    }
                }
            }
            if (vertices.Count == 0)
            {
                Console.WriteLine($"[Assets] Model {file} holds no mesh");
                return null;
            }

            // The largest extent spans -1..1, so a figure's feet sit at y = -1.
            var centre = (min + max) / 2f;
            var extent = max - min;
            float scale = 2f / MathF.Max(extent.X, MathF.Max(extent.Y, MathF.Max(extent.Z, 1e-6f)));
            for (int i = 0; i < vertices.Count; i += 8)
            {
                vertices[i] = (vertices[i] - centre.X) * scale;
                vertices[i + 1] = (vertices[i + 1] - centre.Y) * scale;
                vertices[i + 2] = (vertices[i + 2] - centre.Z) * scale;
            }
            Console.WriteLine($"[Assets] Loaded model {file}: {vertices.Count / 8} vertices, {indices.Count / 3} triangles");
            return new MeshData(gl, vertices.ToArray(), 32, indices.ToArray());
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Assets] Model {file} could not be read: {ex.Message}");
            return null;
        }
    }

    /// <summary>The GLB's first image as a texture; 0 when there is none or no file.</summary>
    public uint LoadModelTexture(GL gl, string file)
    {
        var image = ReadModel(file)?.LogicalImages.FirstOrDefault();
        if (image == null) return 0;
        try
        {
            var decoded = ImageResult.FromMemory(image.Content.Content.ToArray(), ColorComponents.RedGreenBlueAlpha);
            return Upload(decoded, true, true);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Assets] Texture of {file} could not be decoded: {ex.Message}");
            return 0;
        }
    }

    private ModelRoot? ReadModel(string file)
    {
        try
        {
            using var stream = _resources.GetStream("assets/models/" + file);
            if (stream == null)
            {
                Console.WriteLine($"[Assets] Model not found: {file}");
                return null;
            }
            return ModelRoot.ReadGLB(stream, new ReadSettings());
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Assets] Model {file} could not be read: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// The first image row goes to t = 0, as in FontRenderer's generated atlas, so one glyph
    /// lookup serves every atlas; shaders flip v for pictures.
    /// </summary>
    private unsafe uint Upload(ImageResult image, bool repeat, bool linear)
    {
        var tex = _gl.GenTexture();
        _gl.BindTexture(TextureTarget.Texture2D, tex);
        fixed (byte* ptr = image.Data)
        {
            _gl.TexImage2D(TextureTarget.Texture2D, 0, InternalFormat.Rgba8, (uint)image.Width, (uint)image.Height, 0,
                PixelFormat.Rgba, PixelType.UnsignedByte, ptr);
        }
        var wrap = (int)(repeat ? TextureWrapMode.Repeat : TextureWrapMode.ClampToEdge);
        var filter = (int)(linear ? TextureMagFilter.Linear : TextureMagFilter.Nearest);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, wrap);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, wrap);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, filter);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, filter);
        _textures.Add(tex);
        return tex;
    }

    public void Dispose()
    {
        foreach (var tex in _textures)
            _gl.DeleteTexture(tex);
        _textures.Clear();
        TextData.Dispose();
    }
}
