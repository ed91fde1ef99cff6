/*
 * Draws the mouth scene as one fullscreen shader that samples an egg image on unit 0, the Bebas
 * atlas on unit 1 and a packed two-line text texture on unit 2. Load builds the text texture from
 * two fixed text keys, and Unload deletes it again. Update is empty, so everything moves through
 * the global uniforms.
 */
using Silk.NET.OpenGL;
using PelvaLio.Engine;



namespace PelvaLio.Scenes;



/// <summary>

/// Part 11: Mouth Ascent

/// Overlays: two lines of overlay text

/// Assets: egg texture

/// </summary>

public class Part11Mouth : IScene

{

    public string Name => "Part 11: Mouth Ascent";



    private ShaderManager _shaders = null!;

    private uint _program;

    private uint _eggTexture;

    private uint _fontTexture;
    private uint _mouthTextTex;
    private int _mouthTextWidth;
    private int _mouthTextLines;



    public void Load(GL gl, ShaderManager shaders, AssetManager assets)

    {

        _shaders = shaders;

        _program = shaders.LoadProgram(

            "part11_mouth",

            "common/fullscreen_quad.vert",

            "scene/part11_mouth.frag");

        // A missing image leaves its handle at 0, and Render then skips binding it.
        try { _eggTexture = assets.LoadTexture("qualara_kinderegg.png", false, false); } catch { }

        try { _fontTexture = assets.LoadTexture("fonts/bebas-atlas-64px.png", false, true); } catch { }
        var td = assets.TextData;
        // Two fixed keys, so uTextLines is always 2.
        string[] mouthLines = { td.GetText("overlays.mouth.0"), td.GetText("overlays.mouth.1") };
        // The middle out value is discarded; only the width is kept for uTextWidth.
        _mouthTextTex = td.CreatePackedTexture(mouthLines, out _, out _mouthTextWidth);
        _mouthTextLines = mouthLines.Length;

    }



    public void Update(SyncData sync)

    {

    }



    public void Render(GL gl, SyncData sync)

    {

        gl.UseProgram(_program);

        _shaders.SetGlobalUniforms(_program, sync, sync.ScreenWidth, sync.ScreenHeight);
        gl.ActiveTexture(TextureUnit.Texture0);
        // With no egg image, the sampler still reads unit 0, which keeps whatever was bound there.
        if (_eggTexture != 0) gl.BindTexture(TextureTarget.Texture2D, _eggTexture);
        _shaders.SetUniform(_program, "uEggTexture", 0);
        if (_fontTexture != 0) {
            gl.ActiveTexture(TextureUnit.Texture1);
            gl.BindTexture(TextureTarget.Texture2D, _fontTexture);
            _shaders.SetUniform(_program, "uFontTexture", 1);
        }
        // Without a text texture, the three text uniforms are not set this frame.
        if (_mouthTextTex != 0) {
            gl.ActiveTexture(TextureUnit.Texture2);
            gl.BindTexture(TextureTarget.Texture2D, _mouthTextTex);
            _shaders.SetUniform(_program, "uTextData", 2);
            _shaders.SetUniform(_program, "uTextWidth", _mouthTextWidth);
            _shaders.SetUniform(_program, "uTextLines", _mouthTextLines);
        }
        _shaders.DrawFullscreenQuad();

    }



    /// <summary>
    /// Only the packed text texture is released here; the loaded textures belong to AssetManager.
    /// </summary>
    public void Unload(GL gl)

    {

        gl.DeleteTexture(_mouthTextTex);
    }

}
