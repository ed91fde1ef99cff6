/*
 * Plays a heart scene in three phases of SceneProgress: a beeping heartbeat up to 0.65, a flatline
 * sound from 0.65 to 0.85, and a last stretch after 0.85 where the sound stops and the 3D heart is
 * no longer drawn. Update drives only audio. It derives each beat from SceneLocalTime and keeps
 * _lastBeepBeat and _flatlineActive across frames, so each beep and each flatline start or stop is
 * sent once. Render draws a fullscreen background with the part09 shader, then the textured heart
 * mesh with the shared mesh program, then the same fullscreen shader again with uOverlayOnly set,
 * so its overlay lands over the mesh. Load must run before Render, since it sets the shader
 * manager, programs and textures that both passes use.
 */
using System.Numerics;

using Silk.NET.OpenGL;

using PelvaLio.Engine;



namespace PelvaLio.Scenes;



/// <summary>

/// Part 9: Heart Tribute

/// Scene: 3D heart model with heartbeat beeps, then flatline

/// Assets: 3D heart model, heart images, EKG beep/flatline samples

/// </summary>

public class Part09Heart : IScene

{

    public string Name => "Part 09: Heart Tribute";



    /// <summary>
    /// Kept from Load so Render can set uniforms and draw quads; it is null until Load runs.
    /// </summary>
    private ShaderManager _shaders = null!;

    /// <summary>
    /// Built-in font whose FontTexture stands in for the Bebas atlas when that atlas failed to
    /// load.
    /// </summary>
    private FontRenderer _font = null!;

    private uint _bgProgram;

    private uint _meshProgram;

    private MeshData? _heartMesh;

    private uint _heartTex;

    /// <summary>
    /// A value of 0 means the load threw and was swallowed in Load; the same 0 test applies to
    /// _heartImage and _heartSymbol below.
    /// </summary>
    private uint _bebasFont;

    private uint _heartImage;

    private uint _heartSymbol;

    /// <summary>
    /// Index of the last beat whose beep window was handled; -1 lets beat 0 fire on the first pass.
    /// </summary>
    private int _lastBeepBeat = -1;

    /// <summary>
    /// True between StartFlatline and StopFlatline, so each call is sent once per transition.
    /// </summary>
    private bool _flatlineActive;

    /// <summary>
    /// Reveal height sent to the mesh shader; -999 goes together with mode 0 whenever no reveal
    /// runs.
    /// </summary>
    private float _revealY = -999f;

    /// <summary>
    /// Set to 1 during the bottom-up reveal in the first 0.15 of the scene, and to 0 otherwise.
    /// </summary>
    private int _revealMode = 0;



    public void Load(GL gl, ShaderManager shaders, AssetManager assets)

    {

        _shaders = shaders;

        _font = new FontRenderer(gl, cols: 40, rows: 25);



        _bgProgram = shaders.LoadProgram(

            "part09_heart", "common/fullscreen_quad.vert", "scene/part09_heart.frag");

        _meshProgram = shaders.GetProgram("mesh");



        _heartMesh = assets.LoadModel(gl, "heart-3d.glb");

        _heartTex = assets.LoadModelTexture(gl, "heart-3d.glb");



        // A missing atlas or image leaves its handle at 0 instead of failing the scene load;
        // Render checks for 0 before using it.
        try { _bebasFont = assets.LoadTexture("fonts/bebas-atlas-64px.png", false, true); } catch { }

        try { _heartImage = assets.LoadTexture("heart.png", false, false); } catch { }

        try { _heartSymbol = assets.LoadTexture("heart-symbol.png", false, false); } catch { }

    }



    public void Update(SyncData sync)

    {

        float progress = sync.SceneProgress;



        // Normal heartbeat phase: 0.00 - 0.65

        if (progress < 0.65f)

        {

            // Derive heartbeat from time rather than accumulation

            float localTime = sync.SceneLocalTime;

            // Seconds per beat.
            float beatInterval = 1.4f;

            // Fraction through the current beat. Example: localTime 1.85 gives 1.85 / 1.4 = 1.321,
            // so cyclePos is 0.321 (inside the beep window) and currentBeat is 1.
            float cyclePos = localTime / beatInterval % 1f;

            int currentBeat = (int)(localTime / beatInterval);

            // Trigger beep once per beat, not continuously

            if (currentBeat != _lastBeepBeat && cyclePos > 0.28f && cyclePos < 0.35f)

            {

                // The beat is marked handled even when progress is between 0.55 and 0.65 and no
                // beep plays, so those beats stay silent.
                _lastBeepBeat = currentBeat;

                // Only beep in normal phase, not flatline

                if (progress < 0.55f)

                {

                    // With no audio attached, the beat is still consumed but nothing sounds.
                    sync.Audio?.TriggerBeep();

                }

            }



            // Stop flatline if still running

            if (_flatlineActive)

            {

                // Reached when progress falls back below 0.65 after the flatline began, for
                // example when the timeline moves backwards.
                sync.Audio?.StopFlatline();

                _flatlineActive = false;

            }



            return;

        }



        // Flatline phase: 0.65 - 0.85

        if (progress < 0.85f)

        {

            if (!_flatlineActive)

            {

                // Sent only on the first frame of this phase; later frames in the phase just
                // return.
                sync.Audio?.StartFlatline();

                _flatlineActive = true;

            }



            return;

        }



        // Final pulse: 0.85 - 1.00

        if (_flatlineActive)

        {

            // After 0.85 the flatline stops and nothing new starts, so this scene adds no sound to
            // its last stretch.
            sync.Audio?.StopFlatline();

            _flatlineActive = false;

        }

    }



    public void Render(GL gl, SyncData sync)

    {

        float localTime = sync.SceneLocalTime;

        float progress = sync.SceneProgress;

        // Background

        gl.UseProgram(_bgProgram);

        // Background pass: uOverlayOnly 0 below selects the full background, and the later pass
        // with 1 draws only the overlay.
        _shaders.SetGlobalUniforms(_bgProgram, sync, sync.ScreenWidth, sync.ScreenHeight);

        gl.ActiveTexture(TextureUnit.Texture0);

        // Uses the Bebas atlas if it loaded, and the built-in font texture otherwise.
        gl.BindTexture(TextureTarget.Texture2D, _bebasFont != 0 ? _bebasFont : _font.FontTexture);

        _shaders.SetUniform(_bgProgram, "uFontTexture", 0);

        gl.ActiveTexture(TextureUnit.Texture1);

        // With no heart image, unit 1 keeps whatever texture was bound there before, and the
        // sampler still points at it.
        if (_heartImage != 0) gl.BindTexture(TextureTarget.Texture2D, _heartImage);

        _shaders.SetUniform(_bgProgram, "uHeartTexture", 1);

        gl.ActiveTexture(TextureUnit.Texture2);

        if (_heartSymbol != 0) gl.BindTexture(TextureTarget.Texture2D, _heartSymbol);

        _shaders.SetUniform(_bgProgram, "uHeartSymbol", 2);
        _shaders.SetUniform(_bgProgram, "uOverlayOnly", 0);

        _shaders.DrawFullscreenQuad();



        // Heart model pulses with the bass and rotates slowly
        float beatScale = 0.5f + sync.Bass * 0.06f;
        // Radians per second of Y rotation. It is zeroed during the reveal and after 0.65. The
        // bass scale above is 0.5 plus 0.06 per unit of bass, for example 0.56 at bass 1.
        float rotSpeed = 0.3f;

        // Progressive reveal: slice from bottom Y(-1) to top Y(+1)
        if (progress < 0.15f)
        {
            // Example: progress 0.075 gives revealProgress 0.5 and _revealY 0, midway through the
            // -1 to +1 range.
            float revealProgress = progress / 0.15f;
            _revealY = -1f + revealProgress * 2f; // -1 → +1
            _revealMode = 1; // bottom
            // The heart holds still while it is being revealed.
            rotSpeed = 0f;
        }
        else
        {
            _revealY = -999f;
            _revealMode = 0;
        }

        if (progress > 0.65f)
        {
            rotSpeed = 0f;
            // From 0.65 on, the heart stops turning and ignores the bass, fixed at scale 0.5.
            beatScale = 0.5f;
        }

        // The test is inclusive at 0.85, so the heart disappears exactly where the final phase of
        // Update begins.
        bool drawHeart = progress <= 0.85f;

        // 3D heart model

        if (_heartMesh != null && drawHeart)

        {

            gl.UseProgram(_meshProgram);

            gl.Enable(EnableCap.DepthTest);

            gl.Disable(EnableCap.CullFace);



            Vector3 eye = new Vector3(0f, 0f, 2.5f);

            Vector3 target = new Vector3(0f, 0f, 0f);



            // System.Numerics uses row vectors, so the mesh is scaled first, then turned about Y
            // by localTime * rotSpeed radians, then tilted 0.3 radians about X.
            Matrix4x4 heartModel =

                Matrix4x4.CreateScale(beatScale) *

                Matrix4x4.CreateRotationY(localTime * rotSpeed) *

                Matrix4x4.CreateRotationX(0.3f);



            Matrix4x4 view = Matrix4x4.CreateLookAt(eye, target, Vector3.UnitY);

            // PI / 3.6 is a 50 degree vertical field of view; a zero screen width falls back to a
            // 16:9 aspect.
            Matrix4x4 projection = Matrix4x4.CreatePerspectiveFieldOfView(

                MathF.PI / 3.6f,

                sync.ScreenWidth > 0 ? (float)sync.ScreenWidth / sync.ScreenHeight : 16f / 9f,

                0.5f, 50f);



            MatrixHelper.SetMatrix(gl, _meshProgram, "uModel", heartModel);

            MatrixHelper.SetMatrix(gl, _meshProgram, "uView", view);

            MatrixHelper.SetMatrix(gl, _meshProgram, "uProjection", projection);



            _shaders.SetUniform(_meshProgram, "uLightDir", 0.5f, 1f, 0.8f);

            _shaders.SetUniform(_meshProgram, "uCameraPos", eye.X, eye.Y, eye.Z);

            _shaders.SetUniform(_meshProgram, "uBass", sync.Bass);

            _shaders.SetUniform(_meshProgram, "uTime", sync.Time);

            _shaders.SetUniform(_meshProgram, "uDiscoBall", 0);

            _shaders.SetUniform(_meshProgram, "uExplode", 0f);

            _shaders.SetUniform(_meshProgram, "uRevealY", _revealY);
            _shaders.SetUniform(_meshProgram, "uRevealMode", _revealMode);

            // The mesh texture goes on unit 3, apart from units 0–2 that the fullscreen passes
            // use.
            bool hasMeshTexture = _heartTex != 0;
            _shaders.SetUniform(_meshProgram, "uHasTexture", hasMeshTexture ? 1 : 0);
            if (hasMeshTexture)
            {
                gl.ActiveTexture(TextureUnit.Texture3);
                gl.BindTexture(TextureTarget.Texture2D, _heartTex);
                _shaders.SetUniform(_meshProgram, "uMeshTexture", 3);
            }

            _heartMesh.Draw(gl, useTextures: false);

            // Depth testing is switched off again so the overlay pass below draws over the heart
            // regardless of depth.
            gl.Disable(EnableCap.DepthTest);

        }



        // Overlay pass: draw overlay text AFTER mesh so it sits on top

        gl.UseProgram(_bgProgram);

        // Overlay pass: the bindings from the background pass are repeated because the mesh pass
        // changed the active program and texture state.
        _shaders.SetGlobalUniforms(_bgProgram, sync, sync.ScreenWidth, sync.ScreenHeight);

        gl.ActiveTexture(TextureUnit.Texture0);

        gl.BindTexture(TextureTarget.Texture2D, _bebasFont != 0 ? _bebasFont : _font.FontTexture);

        _shaders.SetUniform(_bgProgram, "uFontTexture", 0);

        gl.ActiveTexture(TextureUnit.Texture1);

        if (_heartImage != 0) gl.BindTexture(TextureTarget.Texture2D, _heartImage);

        _shaders.SetUniform(_bgProgram, "uHeartTexture", 1);

        gl.ActiveTexture(TextureUnit.Texture2);

        if (_heartSymbol != 0) gl.BindTexture(TextureTarget.Texture2D, _heartSymbol);

        _shaders.SetUniform(_bgProgram, "uHeartSymbol", 2);
        _shaders.SetUniform(_bgProgram, "uOverlayOnly", 1);

        _shaders.DrawFullscreenQuad();

    }



    public void Unload(GL gl)

    {

        // Releases the scene's own font renderer and heart mesh.
        _font?.Dispose();

        _heartMesh?.Dispose();

    }

}
