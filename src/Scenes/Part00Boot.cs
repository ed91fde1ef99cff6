/*
 * Draws the boot screen in one fullscreen shader pass. Load creates a 40×25 font renderer,
 * compiles the program and packs twelve text entries into a single texture. Render binds the font
 * to unit 0 and the packed text to unit 1, passes the text's width and line count, and draws the
 * quad.
 */
using Silk.NET.OpenGL;
using PelvaLio.Engine;

namespace PelvaLio.Scenes;

/// <summary>
/// Part 00: Boot screen rendered from packed text lines.
/// </summary>
public class Part00Boot : IScene
{
    public string Name => "Part 00: Boot & Sync";

    private ShaderManager _shaders = null!;
    private FontRenderer _font = null!;
    private uint _program;
    private uint _bootTextTex;
    private int _bootTextWidth;
    private int _bootTextLines;

    public void Load(GL gl, ShaderManager shaders, AssetManager assets)
    {
        _shaders = shaders;
        _font = new FontRenderer(gl, cols: 40, rows: 25);
        _program = shaders.LoadProgram("part00_boot",
            "common/fullscreen_quad.vert",
            "scene/part00_boot.frag");

        // Build packed boot text texture
        var td = assets.TextData;
        var lines = new[] {
            td.GetText("boot.line1"), td.GetText("boot.line2"), td.GetText("boot.ready"),
            td.GetText("boot.load"), td.GetText("boot.searching"), td.GetText("boot.loading"), td.GetText("boot.run"),
            td.GetText("boot.title"), td.GetText("boot.presents"), td.GetText("boot.name"), td.GetText("boot.subtitle"),
            td.GetText("tags.c64"),
        };
        // Only the last out value is kept, as the width sent in uTextWidth; uTextLines is the
        // entry count, so adding or removing an entry changes what the shader has to index.
        _bootTextTex = td.CreatePackedTexture(lines, out _, out _bootTextWidth);
        _bootTextLines = lines.Length;
    }

    public void Update(SyncData sync) { }

    public void Render(GL gl, SyncData sync)
    {
        gl.UseProgram(_program);
        _shaders.SetGlobalUniforms(_program, sync, 320f, 200f);

        gl.ActiveTexture(TextureUnit.Texture0);
        gl.BindTexture(TextureTarget.Texture2D, _font.FontTexture);
        // Sampler uniforms name texture units, so the 0 here and the 1 below must match the
        // ActiveTexture calls before them.
        _shaders.SetUniform(_program, "uFontTexture", 0);

        gl.ActiveTexture(TextureUnit.Texture1);
        gl.BindTexture(TextureTarget.Texture2D, _bootTextTex);
        _shaders.SetUniform(_program, "uTextData", 1);
        _shaders.SetUniform(_program, "uTextWidth", _bootTextWidth);
        _shaders.SetUniform(_program, "uTextLines", _bootTextLines);

        _shaders.DrawFullscreenQuad();
    }

    public void Unload(GL gl)
    {
        _font?.Dispose();
        gl.DeleteTexture(_bootTextTex);
    }
}
