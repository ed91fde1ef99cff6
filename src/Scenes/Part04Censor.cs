using System;
using System.Numerics;
using Silk.NET.OpenGL;
using PelvaLio.Engine;

namespace PelvaLio.Scenes;

/// <summary>
/// Part 04: Censor Gag
/// Beginning: 3D guy with transparent body, organs, skeleton drawn with font chars.
/// Background: shaky "CENSORED!" text that pulses/teases.
/// Middle: Bodies quickly morph between left guy and right guy.
/// End: Camera zooms in with 3D perspective.
/// </summary>
public class Part04Censor : IScene
{
    public string Name => "Part 04: Censor Gag";

    private ShaderManager _shaders = null!;
    private FontRenderer _font = null!;
    private uint _demoFontTexture;
    private uint _bgProgram;
    private uint _meshProgram;
    private MeshData? _standingMesh;
    private MeshData? _bentMesh;
    private uint _standingTexture;
    private uint _bentTexture;

    // Morph state
    private float _morphTimer;
    private bool _morphStarted;
    private const float MorphDuration = 0.6f;

    // Scene-level assets
    private uint _bebasFont;
    private uint _tagTextTex;
    private int _tagTextLen;

    /// <summary>
    /// Each font load that fails leaves its handle at 0, and Render tests for 0 to skip binding
    /// that texture.
    /// </summary>
    public void Load(GL gl, ShaderManager shaders, AssetManager assets)
    {
        _shaders = shaders;
        _font = new FontRenderer(gl, 40, 25);
        try { _demoFontTexture = assets.LoadTexture("fonts/demo-font-atlas.png", repeat: false); } catch { }

        _bgProgram = shaders.LoadProgram("part04_censor", "common/fullscreen_quad.vert", "scene/part04_censor.frag");
        _meshProgram = shaders.GetProgram("mesh");

        // Load scene-specific assets
        try { _bebasFont = assets.LoadTexture("fonts/bebas-atlas-64px.png", repeat: false, linear: true); } catch { }
        _tagTextTex = assets.TextData.GetTextTexture("tags.pc", out _tagTextLen);

        // Load 3D beer gut models (GLB format, directly from SharpGLTF)
        _standingMesh = assets.LoadModel(gl, "beer-gut-standing-textured.glb");
        _standingTexture = assets.LoadModelTexture(gl, "beer-gut-standing-textured.glb");
        _bentMesh = assets.LoadModel(gl, "beer-gut-bent-over-textured.glb");
        _bentTexture = assets.LoadModelTexture(gl, "beer-gut-bent-over-textured.glb");
    }

    /// <summary>
    /// Morph timeline: _morphTimer at 0 means idle, and a positive value is seconds into the morph.
    /// </summary>
    public void Update(SyncData sync)
    {
        // Reset morph state at start (scene may repeat)
        if (sync.SceneProgress < 0.02f)
        {
            _morphStarted = false;
            _morphTimer = 0;
        }

        // Trigger morph at ~35% of scene
        if (sync.SceneProgress > 0.35f && !_morphStarted)
        {
            _morphStarted = true;
            // Starts just above zero, because zero marks "not morphing" and the check below must
            // pass on this frame.
            _morphTimer = 0.001f;
        }

        // Update morph animation
        if (_morphTimer > 0)
        {
            _morphTimer += sync.DeltaTime;
        }

        // End morph
        if (_morphTimer > MorphDuration)
        {
            // _morphStarted stays true, so the bent pose remains after the morph until the next
            // reset.
            _morphTimer = 0;
        }
    }

    public void Render(GL gl, SyncData sync)
    {
        float t = sync.SceneProgress;

        // Background: shaky "CENSORED!" text
        // We use a dedicated background rendering pass here
        gl.Disable(EnableCap.DepthTest);
        gl.Disable(EnableCap.Blend);

        gl.UseProgram(_bgProgram);
        _shaders.SetGlobalUniforms(_bgProgram, sync, sync.ScreenWidth, sync.ScreenHeight);
        
        gl.ActiveTexture(TextureUnit.Texture0);
        gl.BindTexture(TextureTarget.Texture2D, _font.FontTexture);
        _shaders.SetUniform(_bgProgram, "uFontCellSize", 8.0f);
        _shaders.SetUniform(_bgProgram, "uFontAtlasSize", 128.0f);
        _shaders.SetUniform(_bgProgram, "uFontTexture", 0);
        // The same shader runs twice: 0 draws the full background, and 1 later draws only the
        // overlay on top of the mesh.
        _shaders.SetUniform(_bgProgram, "uOverlayOnly", 0);

        // Bind Bebas font (unit 3) for CENSORED! text
        if (_bebasFont != 0)
        {
            gl.ActiveTexture(TextureUnit.Texture3);
            gl.BindTexture(TextureTarget.Texture2D, _bebasFont);
            _shaders.SetUniform(_bgProgram, "uBebasFont", 3);
        }
        // Bind tag text (unit 4)
        if (_tagTextTex != 0)
        {
            gl.ActiveTexture(TextureUnit.Texture4);
            gl.BindTexture(TextureTarget.Texture2D, _tagTextTex);
            _shaders.SetUniform(_bgProgram, "uTagText", 4);
            _shaders.SetUniform(_bgProgram, "uTagLen", _tagTextLen);
        }

        _shaders.DrawFullscreenQuad();

        // Clear depth for 3D overlay
        gl.Clear(ClearBufferMask.DepthBufferBit);

        // 3D beer gut - morphing between standing and bent over
        bool morphing = _morphTimer > 0;
        // t_morph runs from 0 to 1 over the 0.6 s morph.
        float t_morph = morphing ? _morphTimer / MorphDuration : 0;

        // The mesh swaps at the halfway point, and falls back to standing if the bent model did
        // not load.
        bool showBent = ((morphing && t_morph >= 0.5f) || (!morphing && _morphStarted)) && _bentMesh != null;
        var meshToShow = showBent ? _bentMesh : _standingMesh;
        uint texToBind = showBent ? _bentTexture : _standingTexture;

        // Explode during morph
        float morphExplode = 0;
        if (morphing)
        {
            // A triangle that peaks at 0.08 when t_morph is 0.5, e.g. t_morph 0.25 gives 0.04 and
            // 0.75 gives 0.04.
            if (t_morph < 0.5f)
                morphExplode = t_morph * 2 * 0.08f;
            else
                morphExplode = (1.0f - (t_morph - 0.5f) * 2) * 0.08f;
        }

        if (meshToShow != null)
        {
            gl.UseProgram(_meshProgram);
            gl.Enable(EnableCap.DepthTest);
            gl.Disable(EnableCap.CullFace);

            // Camera zoom - starts far, gets close (quadratic acceleration)
            float zoomP = t * t;
            // Examples: t 0 gives 3.0, t 0.5 gives 2.55, and t 1 gives the 1.2 floor.
            float camDist = MathF.Max(3.0f - zoomP * 1.8f, 1.2f);
            float camY = 0.8f;
            var camPos = new Vector3(0, camY, camDist);
            var camTarget = new Vector3(0, 0.7f, 0);
            float scale = 0.6f;
            var model = Matrix4x4.CreateScale(scale) * Matrix4x4.CreateRotationY(MathF.PI) * Matrix4x4.CreateTranslation(0, 0.96f * scale, 0);
            var view = Matrix4x4.CreateLookAt(camPos, camTarget, Vector3.UnitY);
            // Falls back to 16:9 when the width is zero.
            float aspect = sync.ScreenWidth > 0 ? (float)sync.ScreenWidth / sync.ScreenHeight : 16f / 9f;
            var proj = Matrix4x4.CreatePerspectiveFieldOfView(50f * MathF.PI / 180f, aspect, 0.5f, 50f);

            MatrixHelper.SetMatrix(gl, _meshProgram, "uModel", model);
            MatrixHelper.SetMatrix(gl, _meshProgram, "uView", view);
            MatrixHelper.SetMatrix(gl, _meshProgram, "uProjection", proj);
            _shaders.SetUniform(_meshProgram, "uLightDir", 0.5f, 1.0f, 0.8f);
            _shaders.SetUniform(_meshProgram, "uCameraPos", camPos.X, camPos.Y, camPos.Z);
            _shaders.SetUniform(_meshProgram, "uBass", sync.Bass);
            _shaders.SetUniform(_meshProgram, "uTime", sync.Time);

            // Morph explode
            _shaders.SetUniform(_meshProgram, "uExplode", morphExplode);

            // No reveal — mesh is fully visible, revealY disabled
            _shaders.SetUniform(_meshProgram, "uRevealY", -999f);

            // Disco reveal disabled — show mesh normally
            _shaders.SetUniform(_meshProgram, "uRevealMode", 0);
            _shaders.SetUniform(_meshProgram, "uDiscoBall", 0);
            _shaders.SetUniform(_meshProgram, "uMadCircles", 0);

            // No particle glow in censor scene
            _shaders.SetUniform(_meshProgram, "uParticleGlow", 0);

            // Bind model texture if available, otherwise use colored mode
            bool hasTex = texToBind != 0;
            _shaders.SetUniform(_meshProgram, "uHasTexture", hasTex ? 1 : 0);
            if (hasTex)
            {
                gl.ActiveTexture(TextureUnit.Texture2);
                gl.BindTexture(TextureTarget.Texture2D, texToBind);
                _shaders.SetUniform(_meshProgram, "uMeshTexture", 2);
            }

            // Exploding mesh is drawn in its alternate mode
            if (morphExplode > 0.05f)
            {
                // Lets the shader set point sizes for this draw only, and is turned off again so
                // later draws are unaffected.
                gl.Enable(EnableCap.ProgramPointSize);
                meshToShow.Draw(gl, transparent: true);
                gl.Disable(EnableCap.ProgramPointSize);
            }
            else
            {
                meshToShow.Draw(gl);
            }

            // Reset explode
            _shaders.SetUniform(_meshProgram, "uExplode", 0f);

            gl.Disable(EnableCap.DepthTest);
        }

        // VHS overlay layers on top
        gl.Enable(EnableCap.Blend);
        gl.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
        gl.UseProgram(_bgProgram);
        _shaders.SetGlobalUniforms(_bgProgram, sync, sync.ScreenWidth, sync.ScreenHeight);
        
        gl.ActiveTexture(TextureUnit.Texture0);
        gl.BindTexture(TextureTarget.Texture2D, _font.FontTexture);
        _shaders.SetUniform(_bgProgram, "uFontCellSize", 8.0f);
        _shaders.SetUniform(_bgProgram, "uFontAtlasSize", 128.0f);
        _shaders.SetUniform(_bgProgram, "uFontTexture", 0);
        _shaders.SetUniform(_bgProgram, "uOverlayOnly", 1); // Overlay only pass

        _shaders.DrawFullscreenQuad();

        gl.Disable(EnableCap.Blend);
    }

    public void Unload(GL gl)
    {
        _font?.Dispose();
        _standingMesh?.Dispose();
        _bentMesh?.Dispose();
    }
}
