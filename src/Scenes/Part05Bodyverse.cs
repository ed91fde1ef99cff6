/*
 * Draws one fullscreen shader pass that shows font text, three TV images and multi-line overlay
 * text, all from textures loaded once. Load fills the texture handles and the overlay size values;
 * Render binds them to units 0 to 4, sets the matching sampler and size uniforms, and draws a
 * single quad. Update is empty, so any motion must come from what SetGlobalUniforms passes each
 * frame. Load must run before Render.
 */
using System.Linq;
using Silk.NET.OpenGL;
using PelvaLio.Engine;

namespace PelvaLio.Scenes;

/// <summary>
/// Part 05: Bodyverse
/// Bodyverse name explanation with DynaPuff font.
/// TV screens showing games, then zoom into 2026 TV.
/// Weird overlay texts fading in/out.
/// </summary>
public class Part05Bodyverse : IScene
{
    public string Name => "Part 05: Bodyverse";

    private ShaderManager _shaders = null!;
    private FontRenderer _font = null!;
    private uint _dynaPuffFont;
    private uint _program;
    private uint _tvTex1;
    private uint _tvTex2;
    private uint _tvTex3;

    // Scene-level assets
    private uint _overlayTextTex;
    private int _overlayTextWidth;
    private int _overlayTextLines;

    public void Load(GL gl, ShaderManager shaders, AssetManager assets)
    {
        _shaders = shaders;
        _font = new FontRenderer(gl, 40, 22);
        // The empty catch leaves the handle at 0 on failure, which Render reads as missing and
        // swaps in the demo font atlas.
        try { _dynaPuffFont = assets.LoadTexture("fonts/dynapuff-atlas-64px.png", repeat: false, linear: true); } catch { }

        _program = shaders.LoadProgram("part05_bodyverse", "common/fullscreen_quad.vert", "scene/part05_bodyverse.frag");

        // Load TV textures
        try { _tvTex1 = assets.LoadTexture("textures/tv/tv-crs-menu.png", repeat: false); } catch { }
        // A failed load leaves that handle at 0, and Render then skips the bind, so the unit keeps
        // whatever texture was last bound to it.
        try { _tvTex2 = assets.LoadTexture("textures/tv/tv-tg-1996.png", repeat: false); } catch { }
        try { _tvTex3 = assets.LoadTexture("textures/tv/tv-tg-2026.jpg", repeat: false); } catch { }

        // Load multi-line overlay texts as text data
        _overlayTextTex = assets.TextData.GetMultiLineTexture("overlays.bodyverse", out var lineLengths);
        _overlayTextLines = lineLengths.Length;
        // Width is the longest line length and the line count is the array length; for lines of
        // 12, 30 and 7 this gives width 30 and 3 lines, while no lines give width 1 and 0 lines.
        _overlayTextWidth = lineLengths.Length > 0 ? lineLengths.Max() : 1;
    }

    public void Update(SyncData sync)
    {
    }

    public void Render(GL gl, SyncData sync)
    {
        gl.UseProgram(_program);
        _shaders.SetGlobalUniforms(_program, sync, sync.ScreenWidth, sync.ScreenHeight);

        // Bind DynaPuff font (falls back to demo font)
        gl.ActiveTexture(TextureUnit.Texture0);
        gl.BindTexture(TextureTarget.Texture2D, _dynaPuffFont != 0 ? _dynaPuffFont : _font.FontTexture);
        _shaders.SetUniform(_program, "uFontTexture", 0);

        // Bind TV textures
        gl.ActiveTexture(TextureUnit.Texture1);
        if (_tvTex1 != 0) gl.BindTexture(TextureTarget.Texture2D, _tvTex1);
        _shaders.SetUniform(_program, "uTV1", 1);

        gl.ActiveTexture(TextureUnit.Texture2);
        if (_tvTex2 != 0) gl.BindTexture(TextureTarget.Texture2D, _tvTex2);
        _shaders.SetUniform(_program, "uTV2", 2);

        gl.ActiveTexture(TextureUnit.Texture3);
        if (_tvTex3 != 0) gl.BindTexture(TextureTarget.Texture2D, _tvTex3);
        _shaders.SetUniform(_program, "uTV3", 3);

        // Bind data-driven overlay text
        gl.ActiveTexture(TextureUnit.Texture4);
        // This texture is bound without a zero check, unlike the TV textures above.
        gl.BindTexture(TextureTarget.Texture2D, _overlayTextTex);
        _shaders.SetUniform(_program, "uTextData", 4);
        _shaders.SetUniform(_program, "uTextWidth", _overlayTextWidth);
        _shaders.SetUniform(_program, "uTextLines", _overlayTextLines);

        _shaders.DrawFullscreenQuad();
    }

    public void Unload(GL gl)
    {
        _font?.Dispose();
    }
}
