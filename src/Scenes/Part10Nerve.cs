/*
 * Renders one fullscreen shader that draws the nerve scene together with multi-line overlay text.
 * Load packs the "overlays.nerve" lines into a texture and records its size. Render binds the font
 * atlas on unit 0 and that text texture on unit 1 each frame. Update does nothing, so all motion
 * comes from the global uniforms.
 */
using Silk.NET.OpenGL;
using PelvaLio.Engine;



namespace PelvaLio.Scenes;



/// <summary>

/// Part 10: Nerve Network

/// Overlays: multi-line overlay text

/// </summary>

public class Part10Nerve : IScene

{

    public string Name => "Part 10: Nerve Network";



    private ShaderManager _shaders = null!;

    /// <summary>
    /// Fallback font whose texture replaces the Bebas atlas when that atlas failed to load.
    /// </summary>
    private FontRenderer _font = null!;

    private uint _bebasFont;

    private uint _program;
    private uint _overlayTextTex;
    private int _overlayTextWidth;
    private int _overlayTextLines;



    public void Load(GL gl, ShaderManager shaders, AssetManager assets)

    {

        _shaders = shaders;

        _font = new FontRenderer(gl, cols: 40, rows: 22);

        try { _bebasFont = assets.LoadTexture("fonts/bebas-atlas-64px.png", false, true); } catch { }

        _program = shaders.LoadProgram(

            "part10_nerve",

            "common/fullscreen_quad.vert",

            "scene/part10_nerve.frag");
        _overlayTextTex = assets.TextData.GetMultiLineTexture("overlays.nerve", out var overlayLengths);
        // The width is the longest line's length, or 1 if there are no lines. For example, lengths
        // 12, 30 and 7 give a width of 30 and 3 lines.
        _overlayTextWidth = overlayLengths.Length > 0 ? overlayLengths.Max() : 1;
        _overlayTextLines = overlayLengths.Length;

    }



    public void Update(SyncData sync)

    {

    }



    public void Render(GL gl, SyncData sync)

    {

        gl.UseProgram(_program);

        _shaders.SetGlobalUniforms(_program, sync, sync.ScreenWidth, sync.ScreenHeight);

        gl.ActiveTexture(TextureUnit.Texture0);

        gl.BindTexture(TextureTarget.Texture2D, _bebasFont != 0 ? _bebasFont : _font.FontTexture);

        _shaders.SetUniform(_program, "uFontTexture", 0);

        gl.ActiveTexture(TextureUnit.Texture1);
        gl.BindTexture(TextureTarget.Texture2D, _overlayTextTex);

        _shaders.SetUniform(_program, "uTextData", 1);

        _shaders.SetUniform(_program, "uTextWidth", _overlayTextWidth);

        _shaders.SetUniform(_program, "uTextLines", _overlayTextLines);

        _shaders.DrawFullscreenQuad();

    }



    public void Unload(GL gl)

    {

        _font?.Dispose();

    }

}
