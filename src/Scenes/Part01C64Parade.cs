using Silk.NET.OpenGL;
using PelvaLio.Engine;

namespace PelvaLio.Scenes;

/// <summary>
/// Part 01: C64 Parade — C64 showcase with QUALARA logo, scroll text and tag text.
/// </summary>
public class Part01C64Parade : IScene
{
    public string Name => "Part 01: C64 Parade";

    private ShaderManager _shaders = null!;
    private FontRenderer _font = null!;
    private uint _program;
    private uint _logoTexture;
    private uint _scrollTextTex;
    private int _scrollTextLen;
    private uint _tagTextTex;
    private int _tagTextLen;

    public void Load(GL gl, ShaderManager shaders, AssetManager assets)
    {
        _shaders = shaders;
        _font = new FontRenderer(gl, cols: 40, rows: 25);
        _program = shaders.LoadProgram("part01_c64_parade",
            "common/fullscreen_quad.vert",
            "scene/part01_c64_parade.frag");

        // Load QUALARA logo with green-to-transparent processing
        try
        {
            // If loading throws, _logoTexture stays 0 and Render skips binding it.
            _logoTexture = assets.LoadTexture("qualara-logo-upscale.png", processGreenToTransparent: true);
        }
        catch
        {
            // Logo is optional — scene still renders without it
        }

        // Build textures from data files
        _scrollTextTex = assets.TextData.GetTextTexture("scrollers.parade", out _scrollTextLen);
        // Each reported length is sent as uTextLen or uTagLen, so it must come from the same call
        // as its texture.
        _tagTextTex = assets.TextData.GetTextTexture("tags.c64", out _tagTextLen);
    }

    public void Update(SyncData sync) { }

    public void Render(GL gl, SyncData sync)
    {
        gl.UseProgram(_program);
        _shaders.SetGlobalUniforms(_program, sync, 320f, 200f);

        // Bind font texture
        gl.ActiveTexture(TextureUnit.Texture0);
        gl.BindTexture(TextureTarget.Texture2D, _font.FontTexture);
        _shaders.SetUniform(_program, "uFontTexture", 0);

        // Bind logo texture
        gl.ActiveTexture(TextureUnit.Texture1);
        // With no logo nothing is bound here, so unit 1 keeps whatever texture was last bound to
        // it.
        if (_logoTexture != 0) gl.BindTexture(TextureTarget.Texture2D, _logoTexture);
        // Sampler units are font 0, logo 1, scroll text 2 and tag text 3. Each SetUniform value
        // must match the unit activated before it.
        _shaders.SetUniform(_program, "uLogoTexture", 1);

        // Bind scroll text texture
        gl.ActiveTexture(TextureUnit.Texture2);
        gl.BindTexture(TextureTarget.Texture2D, _scrollTextTex);
        _shaders.SetUniform(_program, "uTextData", 2);
        _shaders.SetUniform(_program, "uTextLen", _scrollTextLen);

        // Bind tag text texture
        gl.ActiveTexture(TextureUnit.Texture3);
        gl.BindTexture(TextureTarget.Texture2D, _tagTextTex);
        _shaders.SetUniform(_program, "uTagText", 3);
        _shaders.SetUniform(_program, "uTagLen", _tagTextLen);

        _shaders.DrawFullscreenQuad();
    }

    public void Unload(GL gl)
    {
        _font?.Dispose();
    }
}
