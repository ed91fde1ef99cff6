using Silk.NET.OpenGL;
using PelvaLio.Engine;

namespace PelvaLio.Scenes;

/// <summary>
/// Part 02: Disk Swap — disk-swap visual effect with packed text lines and a floppy texture.
/// </summary>
public class Part02DiskSwap : IScene
{
    public string Name => "Part 02: Disk Swap";

    private ShaderManager _shaders = null!;
    private FontRenderer _font = null!;
    private uint _program;
    private uint _floppyTexture;
    private uint _bebasFont;
    private uint _diskTextTex;
    private int _diskTextWidth;
    private int _diskTextLines;

    public void Load(GL gl, ShaderManager shaders, AssetManager assets)
    {
        _shaders = shaders;
        // 32 rows here, where the boot and parade parts use 25.
        _font = new FontRenderer(gl, cols: 40, rows: 32);
        _program = shaders.LoadProgram("part02_disk_swap",
            "common/fullscreen_quad.vert",
            "scene/part02_disk_swap.frag");

        // Load Amiga floppy texture
        try
        {
            // On failure the handle stays 0 and Render leaves unit 1 without a new binding.
            _floppyTexture = assets.LoadTexture("amiga-floppy.png", false);
        }
        catch
        {
            // Floppy texture is optional
        }

        // Load Bebas font atlas for scroll text
        try
        {
            // On failure _bebasFont stays 0 and Render binds the CP437 font to unit 3 instead, so
            // the shader always samples a font there.
            _bebasFont = assets.LoadTexture("fonts/bebas-atlas-64px.png", false, true);
        }
        catch
        {
            // Optional — falls back to CP437 font automatically
        }

        // Build packed text texture from data files
        var td = assets.TextData;
        var lines = new[] { td.GetText("diskSwap.wbScreen"), td.GetText("diskSwap.cliPrompt"), td.GetText("diskSwap.cliCommand"), td.GetText("diskSwap.amigaTag"), td.GetText("diskSwap.loadingQualara") };
        // Width and line count go to uTextWidth and uTextLines. The count is taken from this array
        // so it matches what was packed.
        _diskTextTex = td.CreatePackedTexture(lines, out _, out _diskTextWidth);
        _diskTextLines = lines.Length;
    }

    public void Update(SyncData sync) { }

    public void Render(GL gl, SyncData sync)
    {
        gl.UseProgram(_program);
        // 320 by 256 here, not the 320 by 200 used by the first two parts.
        _shaders.SetGlobalUniforms(_program, sync, 320f, 256f);

        // Bind CP437 font texture (unit 0)
        gl.ActiveTexture(TextureUnit.Texture0);
        gl.BindTexture(TextureTarget.Texture2D, _font.FontTexture);
        _shaders.SetUniform(_program, "uFontTexture", 0);

        // Bind floppy texture (unit 1)
        gl.ActiveTexture(TextureUnit.Texture1);
        if (_floppyTexture != 0) gl.BindTexture(TextureTarget.Texture2D, _floppyTexture);
        _shaders.SetUniform(_program, "uFloppyTexture", 1);

        // Bind disk text texture (unit 2)
        gl.ActiveTexture(TextureUnit.Texture2);
        gl.BindTexture(TextureTarget.Texture2D, _diskTextTex);
        _shaders.SetUniform(_program, "uTextData", 2);
        _shaders.SetUniform(_program, "uTextWidth", _diskTextWidth);
        _shaders.SetUniform(_program, "uTextLines", _diskTextLines);

        // Bind Bebas font for scroll text (unit 3)
        gl.ActiveTexture(TextureUnit.Texture3);
        // Falls back to the CP437 font texture when the Bebas atlas did not load.
        gl.BindTexture(TextureTarget.Texture2D, _bebasFont != 0 ? _bebasFont : _font.FontTexture);
        _shaders.SetUniform(_program, "uCopperFont", 3);

        _shaders.DrawFullscreenQuad();
    }

    public void Unload(GL gl)
    {
        _font?.Dispose();
        gl.DeleteTexture(_diskTextTex);
    }
}
