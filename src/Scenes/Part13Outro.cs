/*
 * Draws the closing sequence with one fullscreen shader that receives a logo, a font atlas and up
 * to three packed text textures: a five-line title card, the credits and, when present, the
 * greetings. Load builds all text textures once. Render binds them to units 0 through 4 and passes
 * their widths and line counts. Update is empty, so timing comes from the global uniforms set in
 * Render.
 */
using Silk.NET.OpenGL;
using PelvaLio.Engine;



namespace PelvaLio.Scenes;



/// <summary>

/// Part 13: Still Got It

/// Scene: Title card, outro, credits roll, greetings

/// Assets: Graphics (QUALARA logo), text data

/// </summary>

public class Part13Outro : IScene

{

    public string Name => "Part 13: Outro";



    private ShaderManager _shaders = null!;

    /// <summary>
    /// Fallback font whose texture stands in when the Source Sans atlas failed to load.
    /// </summary>
    private FontRenderer _font = null!;

    private uint _sourceSansFont;

    private uint _program;

    private uint _logoTexture;

    private uint _titleTextTex;

    private uint _creditsTextTex;

    /// <summary>
    /// Stays 0 when the greetings text is empty; Render then sends a greetings width of 0.
    /// </summary>
    private uint _greetingsTextTex;
    private int _titleTextWidth;
    private int _titleTextLines;
    private int _creditsTextWidth;
    private int _creditsTextLines;
    private int _greetingsTextWidth;



    public void Load(GL gl, ShaderManager shaders, AssetManager assets)

    {

        _shaders = shaders;

        _font = new FontRenderer(gl, cols: 40, rows: 25);

        // A failed load leaves 0, and Render switches to the fallback font.
        try { _sourceSansFont = assets.LoadTexture("fonts/sourcesans-atlas-64px.png", false, true); } catch { }

        _program = shaders.LoadProgram(

            "part13_outro",

            "common/fullscreen_quad.vert",

            "scene/part13_outro.frag");



        // QUALARA logo

        try

        {

            _logoTexture = assets.LoadTexture("qualara-1920x1044.png", false, false);

        }

        catch

        {

            // 0 marks the logo as absent; Render then binds no texture for it.
            _logoTexture = 0;

        }

        // Title card text
        var td = assets.TextData;
        // Five fixed keys give five lines, so uTextLines becomes 5.
        string[] titleLines = {
            td.GetText("credits.stillGotIt"),
            td.GetText("credits.tg30"),
            td.GetText("credits.inMemory"),
            td.GetText("credits.weBreak"),
            td.GetText("credits.escToExit"),
        };
        _titleTextTex = td.CreatePackedTexture(titleLines, out _, out _titleTextWidth);
        _titleTextLines = titleLines.Length;

        // Credits
        _creditsTextTex = td.GetCreditsTexture(out var creditsLengths, out _creditsTextLines);
        // The width is the longest credits line, or 1 when there are none; the line count comes
        // straight from GetCreditsTexture.
        _creditsTextWidth = creditsLengths.Length > 0 ? creditsLengths.Max() : 1;

        // Greetings
        var greetingsText = td.GetText("credits.greetings");
        // Empty or null greetings skip the texture, leaving its handle and width at 0.
        if (!string.IsNullOrEmpty(greetingsText))
            _greetingsTextTex = td.GetTextTexture("credits.greetings", out _greetingsTextWidth);

    }



    public void Update(SyncData sync)

    {

    }



    public void Render(GL gl, SyncData sync)

    {

        gl.UseProgram(_program);

        _shaders.SetGlobalUniforms(_program, sync, sync.ScreenWidth, sync.ScreenHeight);
        gl.ActiveTexture(TextureUnit.Texture0);

        // With no logo, 0 unbinds unit 0, so no earlier scene's picture is drawn as the logo.
        gl.BindTexture(TextureTarget.Texture2D, _logoTexture);

        _shaders.SetUniform(_program, "uLogoTexture", 0);

        gl.ActiveTexture(TextureUnit.Texture1);

        // Uses Source Sans if it loaded, and the built-in font otherwise.
        gl.BindTexture(TextureTarget.Texture2D, _sourceSansFont != 0 ? _sourceSansFont : _font.FontTexture);

        _shaders.SetUniform(_program, "uFontTexture", 1);
        gl.ActiveTexture(TextureUnit.Texture2);

        gl.BindTexture(TextureTarget.Texture2D, _titleTextTex);

        _shaders.SetUniform(_program, "uTextData", 2);
        _shaders.SetUniform(_program, "uTextWidth", _titleTextWidth);
        _shaders.SetUniform(_program, "uTextLines", _titleTextLines);

        gl.ActiveTexture(TextureUnit.Texture3);

        gl.BindTexture(TextureTarget.Texture2D, _creditsTextTex);

        _shaders.SetUniform(_program, "uCreditsData", 3);

        _shaders.SetUniform(_program, "uCreditsWidth", _creditsTextWidth);

        _shaders.SetUniform(_program, "uCreditsLines", _creditsTextLines);

        // A width of 0 tells the shader there are no greetings; in that case this scene binds
        // nothing to unit 4.
        _shaders.SetUniform(_program, "uGreetingsWidth", _greetingsTextTex != 0 ? _greetingsTextWidth : 0);

        if (_greetingsTextTex != 0)
        {
            gl.ActiveTexture(TextureUnit.Texture4);
            gl.BindTexture(TextureTarget.Texture2D, _greetingsTextTex);
            _shaders.SetUniform(_program, "uGreetingsData", 4);
        }

        _shaders.DrawFullscreenQuad();

    }



    public void Unload(GL gl)

    {

        _font?.Dispose();
        // Releases the font renderer and the packed title texture.
        gl.DeleteTexture(_titleTextTex);

    }

}
