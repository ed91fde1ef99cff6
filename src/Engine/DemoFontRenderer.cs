/*
 * Loads a prebuilt font atlas texture through the AssetManager and exposes its layout: a 512-pixel
 * atlas of 32-pixel cells, 16 per row. If loading throws, a fresh empty texture handle stands in
 * for it.
 */
using Silk.NET.OpenGL;

namespace PelvaLio.Engine;

public class DemoFontRenderer : IDisposable
{
    private readonly GL _gl;
    public uint FontTexture { get; private set; }
    public int CellSize { get; } = 32;
    public int AtlasSize { get; } = 512;
    public int CharsPerRow { get; } = 16;

    public DemoFontRenderer(GL gl, AssetManager assets)
    {
        _gl = gl;
        try
        {
            FontTexture = assets.LoadTexture("fonts/demo-font-atlas.png", false, false);
            Console.WriteLine($"[DemoFont] Loaded Bebas Neue atlas, tex={FontTexture}");
        }
        catch
        {
            Console.WriteLine("[DemoFont] Font atlas not found, using fallback");
            FontTexture = gl.GenTexture();
        }
    }

    public void Dispose() { }
}
