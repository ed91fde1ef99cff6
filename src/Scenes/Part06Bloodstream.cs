using Silk.NET.OpenGL;
using PelvaLio.Engine;

namespace PelvaLio.Scenes;

/// <summary>
/// Part 06: Bloodstream - Evolution
/// Red/black background, two layers of scrolling text:
/// "Your (so called) Bloodstream in C64 era" -> "in Amiga era" -> "in PC era"
/// </summary>
public class Part06Bloodstream : IScene
{
    public string Name => "Part 06: Bloodstream Evolution";

    private ShaderManager _shaders = null!;
    private FontRenderer _font = null!;
    private uint _bebasFont;
    private uint _program;

    // Text data textures
    private uint _textC64;
    private uint _textAmiga;
    private uint _textPC;
    private int _textC64Len;
    private int _textAmigaLen;
    private int _textPCLen;

    /// <summary>
    /// If the Bebas atlas fails to load it stays 0, and Render falls back to the demo font.
    /// </summary>
    public void Load(GL gl, ShaderManager shaders, AssetManager assets)
    {
        _shaders = shaders;
        _font = new FontRenderer(gl, 40, 25);
        try { _bebasFont = assets.LoadTexture("fonts/bebas-atlas-64px.png", repeat: false, linear: true); } catch { }

        _program = shaders.LoadProgram(
            "part06_bloodstream",
            "common/fullscreen_quad.vert",
            "scene/part06_bloodstream.frag");

        // Load scroller texts as text data
        var td = assets.TextData;
        // Each call returns the text length through its out parameter, and Render passes that
        // length to the shader next to its texture.
        _textC64 = td.GetTextTexture("scrollers.bloodstreamC64", out _textC64Len);
        _textAmiga = td.GetTextTexture("scrollers.bloodstreamAmiga", out _textAmigaLen);
        _textPC = td.GetTextTexture("scrollers.bloodstreamPC", out _textPCLen);
    }

    public void Update(SyncData sync)
    {
    }

    public void Render(GL gl, SyncData sync)
    {
        // Texture units 0 to 4 are fixed, and each sampler uniform below must name the same unit
        // it was bound on.
        _shaders.SetGlobalUniforms(_program, sync, sync.ScreenWidth, sync.ScreenHeight);

        // Bind Bebas font (falls back to demo font)
        gl.ActiveTexture(TextureUnit.Texture0);
        gl.BindTexture(TextureTarget.Texture2D, _bebasFont != 0 ? _bebasFont : _font.FontTexture);
        _shaders.SetUniform(_program, "uFontTexture", 0);

        // Bind data-driven text for each era
        gl.ActiveTexture(TextureUnit.Texture1);
        gl.BindTexture(TextureTarget.Texture2D, _textC64);
        _shaders.SetUniform(_program, "uTextC64", 1);
        _shaders.SetUniform(_program, "uTextC64Len", _textC64Len);

        gl.ActiveTexture(TextureUnit.Texture2);
        gl.BindTexture(TextureTarget.Texture2D, _textAmiga);
        _shaders.SetUniform(_program, "uTextAmiga", 2);
        _shaders.SetUniform(_program, "uTextAmigaLen", _textAmigaLen);

        gl.ActiveTexture(TextureUnit.Texture3);
        gl.BindTexture(TextureTarget.Texture2D, _textPC);
        _shaders.SetUniform(_program, "uTextPC", 3);
        _shaders.SetUniform(_program, "uTextPCLen", _textPCLen);

        // Bind VGA font atlas for C64 era text
        gl.ActiveTexture(TextureUnit.Texture4);
        // Unit 4 always gets the demo font atlas, even when Bebas is bound on unit 0.
        gl.BindTexture(TextureTarget.Texture2D, _font.FontTexture);
        _shaders.SetUniform(_program, "uC64Font", 4);

        _shaders.DrawFullscreenQuad();
    }

    public void Unload(GL gl)
    {
        _font?.Dispose();
    }
}
