/*
 * Renders the Amiga part in up to three passes each frame: a fullscreen background shader, a 3D
 * mesh pass, and a blended text-only redraw of the background shader. SceneProgress picks what the
 * mesh pass draws: nothing before 0.15, then a floor with a bouncing disco ball, then from 0.4 a
 * dancing character with an orbiting shape that changes from sphere to cube to wireframe. Update
 * steps through DanceSequence and times a morph between poses. Render reads _currentPose,
 * _previousPose and _morphTimer to choose the mesh, its texture and an explode amount. Load must
 * run before Render, which uses the programs, textures and meshes it creates.
 */
using System;
using System.Linq;
using System.Numerics;
using Silk.NET.OpenGL;
using PelvaLio.Engine;

namespace PelvaLio.Scenes;

/// <summary>
/// Part 03: Amiga Scene — Beer-gut character dancing through poses with a disco ball and morphing shapes.
/// Uses dual pipeline: fullscreen quad background + 3D mesh rendering.
/// </summary>
public class Part03AmigaScene : IScene
{
    public string Name => "Part 03: Amiga Scene";

    private ShaderManager _shaders = null!;
    private FontRenderer _font = null!;
    /// <summary>
    /// _bgProgram draws the fullscreen background and, later in the frame, the text-only overlay;
    /// _meshProgram draws every 3D object.
    /// </summary>
    private uint _bgProgram;
    private uint _meshProgram;
    private uint _logoTexture;
    private uint _rotozoomTexture;
    private uint _demoFontTexture; // demo-font-atlas.png
    private uint _tagTextTex;      // tags.amiga
    private int _tagTextLen;
    private uint _dynaPuffFont;
    private uint _patchTextTex;    // overlays.cameraOrbit
    private int _patchTextWidth;
    private int _patchTextLines;

    // Procedural meshes
    private MeshData? _sphereMesh;
    private MeshData? _cubeMesh;
    private MeshData? _wireframeMesh;
    private MeshData? _logoQuad;
    private MeshData? _floorQuad;
    private uint _qualaraLogoForMorph;

    // Dance pose system
    private MeshData?[] _poses = new MeshData?[4];
    /// <summary>
    /// Indexed like _poses; a 0 entry makes Render set uHasTexture to 0 for that pose.
    /// </summary>
    private uint[] _poseTextures = new uint[4];
    /// <summary>
    /// Set only by Update, from DanceSequence values.
    /// </summary>
    private int _currentPose;
    private int _previousPose;
    /// <summary>
    /// Zero means no morph is running; otherwise it holds the seconds since the morph began plus
    /// 0.001, and Update resets it to zero once it passes MorphDuration.
    /// </summary>
    private float _morphTimer;
    private const float MorphDuration = 0.5f;
    /// <summary>
    /// Seconds since the sequence last advanced; the excess over PoseHoldTime is dropped on each
    /// advance.
    /// </summary>
    private float _poseTimer;
    private const float PoseHoldTime = 1.5f; // seconds per pose
    /// <summary>
    /// Starts at -1 so that the first advance reads DanceSequence[0].
    /// </summary>
    private int _lastSequenceIndex = -1;

    private static readonly string[] PoseFiles = {
        "beer-gut-standing-textured.glb",  // pose 0
        "beer-gut-arms-up-textured.glb",   // pose 1
        "beer-gut-squat-textured.glb",     // pose 2
        "beer-gut-bent-over-textured.glb"  // pose 3
    };

    // Dance sequence, advanced every PoseHoldTime seconds
    private static readonly int[] DanceSequence = { 0, 0, 2, 0, 1, 0, 2, 0 };

    public void Load(GL gl, ShaderManager shaders, AssetManager assets)
    {
        _shaders = shaders;
        _font = new FontRenderer(gl, cols: 40, rows: 32);

        // Load demo font atlas for greetz/credits
        try { _demoFontTexture = assets.LoadTexture("fonts/demo-font-atlas.png"); }
        catch { } // fallback to CP437 if missing

        _bgProgram = shaders.LoadProgram("part03_amiga",
            "common/fullscreen_quad.vert",
            "scene/part03_amiga.frag");

        _meshProgram = shaders.LoadProgram("mesh",
            "common/mesh.vert",
            "common/mesh.frag");

        // Load textures
        try { _logoTexture = assets.LoadTexture("qualara-logo-upscale.png", processGreenToTransparent: true); } catch {}
        try { _rotozoomTexture = assets.LoadTexture("rotozoom.png"); } catch {}

        // Load DynaPuff font for patch-a-tron text
        try { _dynaPuffFont = assets.LoadTexture("fonts/dynapuff-atlas-64px.png", false, true); } catch {}

        // Tag scroll — from data file
        _tagTextTex = assets.TextData.GetTextTexture("tags.amiga", out _tagTextLen);

        // Patch-a-tron — multi-line packed from data file
        _patchTextTex = assets.TextData.GetMultiLineTexture("overlays.cameraOrbit", out var patchLineLengths);
        // Max() throws on an empty array, hence the guard; with no lines the width falls back to
        // 1, and the overlay pass is skipped because _patchTextLines is 0.
        _patchTextWidth = patchLineLengths.Length > 0 ? patchLineLengths.Max() : 1;
        _patchTextLines = patchLineLengths.Length;

        // Create procedural meshes
        _sphereMesh = PrimitiveMeshes.CreateSphere(gl, 48, 36);
        _floorQuad = PrimitiveMeshes.CreateQuad(gl, 15f);
        _cubeMesh = PrimitiveMeshes.CreateCube(gl);
        _wireframeMesh = PrimitiveMeshes.CreateWireframeCube(gl, 0.04f);
        _logoQuad = PrimitiveMeshes.CreateQuad(gl, 0.4f);

        // Load QUALARA logo as texture for morph
        try { _qualaraLogoForMorph = assets.LoadTexture("qualara-logo-upscale.png"); } catch { }

        // Load 4 dance pose meshes
        for (int i = 0; i < PoseFiles.Length; i++)
        {
            // Unlike the textures above, these loads sit outside any try, so a failing pose file
            // makes Load throw.
            _poses[i] = assets.LoadModel(gl, PoseFiles[i]);
            _poseTextures[i] = assets.LoadModelTexture(gl, PoseFiles[i]);
        }
    }

    public void Update(SyncData sync)
    {
        // Advance to the next pose once the current one has been held long enough
        _poseTimer += sync.DeltaTime;
        // Advancing waits both for the hold time and for any running morph to end. Trace from the
        // start: steps one and two read pose 0, the current pose, so no morph starts; the third,
        // after about 4.5 s, reads pose 2 and starts a morph from 0 to 2.
        if (_poseTimer >= PoseHoldTime && _morphTimer <= 0f)
        {
            _poseTimer = 0f;
            // Wraps back to index 0 after eight steps.
            int sequenceIndex = (_lastSequenceIndex + 1) % DanceSequence.Length;
            _lastSequenceIndex = sequenceIndex;
            int nextPoseIdx = DanceSequence[sequenceIndex];
            // Repeating the current pose only restarts the hold.
            if (nextPoseIdx != _currentPose)
            {
                _previousPose = _currentPose;
                _currentPose = nextPoseIdx;
                // Any positive value marks the morph as running; it must be nonzero so the
                // increment just below starts counting in this same call.
                _morphTimer = 0.001f; // trigger morph
            }
        }
        // Past 0.5 the timer drops straight to 0 instead of holding at the end, so a single
        // DeltaTime above about 0.5 s ends the morph inside this call and Render never sees it.
        if (_morphTimer > 0f)
            _morphTimer += sync.DeltaTime;
        // Clamp morph to MorphDuration
        if (_morphTimer > MorphDuration)
            _morphTimer = 0f;
    }

    public void Render(GL gl, SyncData sync)
    {
        // Seconds into the scene; it drives camera, ball and shape motion, while SceneProgress
        // drives the phases.
        var localTime = sync.SceneLocalTime;

        // ════════════════════════════════════════════════════════
        // PASS 1: Background — rotozoom, patch-a-tron, tag scroll
        // ════════════════════════════════════════════════════════
        gl.UseProgram(_bgProgram);
        _shaders.SetGlobalUniforms(_bgProgram, sync, 320f, 256f);

        gl.ActiveTexture(TextureUnit.Texture0);
        // The demo font replaces the CP437 font when its atlas loaded; unit 0 is rebound here
        // every frame because the overlay pass leaves the DynaPuff atlas on it.
        gl.BindTexture(TextureTarget.Texture2D, _demoFontTexture != 0 ? _demoFontTexture : _font.FontTexture);
        _shaders.SetUniform(_bgProgram, "uFontTexture", 0);

        gl.ActiveTexture(TextureUnit.Texture1);
        if (_logoTexture != 0) gl.BindTexture(TextureTarget.Texture2D, _logoTexture);
        _shaders.SetUniform(_bgProgram, "uLogoTexture", 1);

        // Unit 2 is skipped in this pass; the mesh pass binds pose textures to it.
        gl.ActiveTexture(TextureUnit.Texture3);
        if (_rotozoomTexture != 0) gl.BindTexture(TextureTarget.Texture2D, _rotozoomTexture);
        _shaders.SetUniform(_bgProgram, "uRotozoomTexture", 3);

        gl.ActiveTexture(TextureUnit.Texture4);
        gl.BindTexture(TextureTarget.Texture2D, _tagTextTex);
        _shaders.SetUniform(_bgProgram, "uTagText", 4);
        _shaders.SetUniform(_bgProgram, "uTagLen", _tagTextLen);

        gl.ActiveTexture(TextureUnit.Texture5);
        gl.BindTexture(TextureTarget.Texture2D, _patchTextTex);
        _shaders.SetUniform(_bgProgram, "uPatchText", 5);
        _shaders.SetUniform(_bgProgram, "uPatchWidth", _patchTextWidth);
        _shaders.SetUniform(_bgProgram, "uPatchLines", _patchTextLines);

        // If the mesh pass returns early below 0.15, only this background is drawn and the
        // viewport is never changed.
        _shaders.DrawFullscreenQuad();

        // ════════════════════════════════════════════════════════
        // PASS 2: 3D Mesh scene
        // ════════════════════════════════════════════════════════

        float t = sync.SceneProgress;

        // Skip mesh rendering early in the scene
        if (t < 0.15f) return;

        // Camera zoom-out during 0.4–0.6: 0.75 → 1.0
        float zoomProgress = Math.Clamp((t - 0.4f) / 0.2f, 0f, 1f);
        // Example: at t = 0.5, zoomProgress is 0.5 and cameraZoom 0.875; on a 1920-wide screen
        // zoomedW is 1680 and zoomedX 120, which centres the narrower viewport.
        float cameraZoom = 0.75f + zoomProgress * 0.25f;
        int zoomedW = (int)(sync.ScreenWidth * cameraZoom);
        int zoomedX = (sync.ScreenWidth - zoomedW) / 2;
        // Only the width shrinks; the full viewport is restored after the mesh drawing.
        gl.Viewport(zoomedX, 0, (uint)zoomedW, (uint)sync.ScreenHeight);

        // Phase boundaries
        bool discoPhase = t < 0.4f;
        // Ramps from 0 to 1 over t 0.35 to 0.45, so the camera starts to move before the disco
        // phase ends at 0.4.
        float madCircleStrength = Math.Clamp((t - 0.35f) / 0.1f, 0f, 1f);

        gl.UseProgram(_meshProgram);
        gl.Enable(EnableCap.DepthTest);
        gl.Disable(EnableCap.CullFace);

        // Camera — slight angled orbit
        float camAngle = MathF.Sin(localTime * 0.3f) * 0.87f;
        // At full strength the camera sits 2.5 units out instead of 3 and about 0.45 lower, plus a
        // small height sway that grows with the strength; the look target rises from 0.3 to 0.55.
        float camDist = 3.0f - madCircleStrength * 0.5f;
        float camHeight = 1.2f - madCircleStrength * 0.45f + MathF.Sin(localTime * 0.2f) * 0.1f * madCircleStrength;
        // camAngle stays within ±0.87 rad, so the camera swings back and forth on the +Z side
        // instead of circling.
        var camPos = new Vector3(MathF.Sin(camAngle) * camDist, camHeight, MathF.Cos(camAngle) * camDist);
        var lookTarget = new Vector3(0f, 0.3f + madCircleStrength * 0.25f, 0f);

        // Per-pose scale, lifted so the feet stand on the floor
        float poseScale = _currentPose switch
        {
            1 => 0.63f,
            2 => 0.52f,
            _ => 0.65f
        };
        float bassBob = sync.Bass * 0.02f;
        // Scale is applied before the lift; for example, pose 2 scales by 0.52 and rises by 0.4992
        // plus 0.02 × Bass.
        var poseModel = Matrix4x4.CreateScale(poseScale) * Matrix4x4.CreateTranslation(0f, 0.96f * poseScale + bassBob, 0f);

        // ── Floor quad ──
        if (_floorQuad != null)
        {
            // A quarter turn about X lays the quad flat.
            var floorModel = Matrix4x4.CreateRotationX(-MathF.PI / 2f);
            // The floor block also sets uView, uProjection, uCameraPos, uBass and uTime; the disco
            // ball below sets only its model matrix and relies on these values from here.
            MatrixHelper.SetMatrix(gl, _meshProgram, "uModel", floorModel);
            MatrixHelper.SetMatrix(gl, _meshProgram, "uView", Matrix4x4.CreateLookAt(camPos, lookTarget, Vector3.UnitY));
            // Falls back to 16:9 when ScreenWidth is 0.
            MatrixHelper.SetMatrix(gl, _meshProgram, "uProjection",
                Matrix4x4.CreatePerspectiveFieldOfView(MathF.PI / 3.6f,
                    sync.ScreenWidth > 0 ? sync.ScreenWidth / (float)sync.ScreenHeight : 16f/9f,
                    0.5f, 50f));
            _shaders.SetUniform(_meshProgram, "uCameraPos", camPos.X, camPos.Y, camPos.Z);
            _shaders.SetUniform(_meshProgram, "uBass", sync.Bass);
            _shaders.SetUniform(_meshProgram, "uTime", sync.Time);
            // The floor takes the disco pattern before t 0.4 and the mad-circles pattern after;
            // both flags are cleared right after the draw so later meshes don't inherit them.
            _shaders.SetUniform(_meshProgram, "uMadCircles", discoPhase ? 0 : 1);
            _shaders.SetUniform(_meshProgram, "uDiscoBall", discoPhase ? 1 : 0);
            _shaders.SetUniform(_meshProgram, "uExplode", 0f);
            _shaders.SetUniform(_meshProgram, "uHasTexture", 0);
            _shaders.SetUniform(_meshProgram, "uRevealY", -999f);
            _shaders.SetUniform(_meshProgram, "uRevealMode", 0);
            _floorQuad.Draw(gl);
            _shaders.SetUniform(_meshProgram, "uMadCircles", 0);
            _shaders.SetUniform(_meshProgram, "uDiscoBall", 0);
        }

        // ════════════════════════════════════════════════════════
        // Disco phase (0.15–0.4): disco ball bouncing above the floor
        // ════════════════════════════════════════════════════════
        if (discoPhase && _sphereMesh != null)
        {
            float ballOrbit = localTime * 0.8f;
            // |sin| × 0.5 puts the ball's base height between 0.8 and 1.3, plus up to 0.15 × Bass,
            // with two bounces every π seconds.
            float ballBounce = MathF.Abs(MathF.Sin(localTime * 2f)) * 0.5f; // bounce up and down
            float ballBaseH = 0.8f + ballBounce + sync.Bass * 0.15f;

            float ballX = MathF.Sin(ballOrbit) * 0.8f;
            // The unequal radii, 0.8 and 0.5, make the orbit an ellipse.
            float ballZ = MathF.Cos(ballOrbit) * 0.5f;

            float ballScale = 0.30f + sync.Bass * 0.06f;
            // Spin in radians is localTime × 1.5, the same rate as the morphing shape's.
            float ballSpin = localTime * 1.5f;
            var ballModel = Matrix4x4.CreateScale(ballScale) * Matrix4x4.CreateRotationY(ballSpin) * Matrix4x4.CreateTranslation(ballX, ballBaseH, ballZ);
            MatrixHelper.SetMatrix(gl, _meshProgram, "uModel", ballModel);

            _shaders.SetUniform(_meshProgram, "uDiscoBall", 1);
            _shaders.SetUniform(_meshProgram, "uExplode", 0f);
            _shaders.SetUniform(_meshProgram, "uHasTexture", 0);
            _sphereMesh.Draw(gl);
            _shaders.SetUniform(_meshProgram, "uDiscoBall", 0);

            // The next frame's mesh pass enables depth testing again.
            gl.Disable(EnableCap.DepthTest);
        }

        // ════════════════════════════════════════════════════════
        // Dance phase (0.4–1.0): beer gut dances through morphing poses
        // ════════════════════════════════════════════════════════
        var poseMesh = _poses[_currentPose] ?? _poses[0];
        // poseMesh only gates this block; the mesh actually drawn is chosen below from the morph
        // state.
        if (!discoPhase && poseMesh != null)
        {
            // Fade in at the start of the dance phase (0.4–0.48)
            float danceFadeIn = Math.Clamp((t - 0.4f) / 0.08f, 0f, 1f);
            // Example: at t = 0.44, danceFadeIn is 0.5 and poseExplode 0.1; it reaches 0 at t =
            // 0.48.
            float poseExplode = (1f - danceFadeIn) * 0.2f;

            // Set up model/view/projection matrices
            MatrixHelper.SetMatrix(gl, _meshProgram, "uModel", poseModel);
            MatrixHelper.SetMatrix(gl, _meshProgram, "uView", Matrix4x4.CreateLookAt(camPos, lookTarget, Vector3.UnitY));
            MatrixHelper.SetMatrix(gl, _meshProgram, "uProjection",
                Matrix4x4.CreatePerspectiveFieldOfView(MathF.PI / 3.6f,
                    sync.ScreenWidth > 0 ? sync.ScreenWidth / (float)sync.ScreenHeight : 16f/9f,
                    0.5f, 50f));
            _shaders.SetUniform(_meshProgram, "uLightDir", 0.5f, 1f, 0.8f);
            _shaders.SetUniform(_meshProgram, "uCameraPos", camPos.X, camPos.Y, camPos.Z);
            _shaders.SetUniform(_meshProgram, "uBass", sync.Bass);
            _shaders.SetUniform(_meshProgram, "uTime", sync.Time);
            _shaders.SetUniform(_meshProgram, "uDiscoBall", 0);
            _shaders.SetUniform(_meshProgram, "uExplode", poseExplode);
            _shaders.SetUniform(_meshProgram, "uMadCircles", 0);
            _shaders.SetUniform(_meshProgram, "uRevealY", -999f);
            _shaders.SetUniform(_meshProgram, "uRevealMode", 0);

            // Determine which pose to draw (during first half of morph, draw previous; after, current)
            float normalizedMorph = _morphTimer / MorphDuration;
            bool morphing = _morphTimer > 0f;
            // Example: _morphTimer 0.2 gives normalizedMorph 0.4, so the previous pose is drawn;
            // at 0.3 (0.6) the new pose is drawn.
            int drawPose = (morphing && normalizedMorph < 0.5f) ? _previousPose : _currentPose;

            // Falls back to pose 0 when the chosen slot is null.
            var drawMesh = _poses[drawPose] ?? _poses[0];

            // Explode effect during morph
            float eruptExplode = 0f;
            if (morphing)
            {
                // Explode rises linearly to 0.15 at the midpoint, where the mesh swaps, then falls
                // back to 0; normalizedMorph 0.25 and 0.75 both give 0.075.
                if (normalizedMorph < 0.5f)
                    eruptExplode = normalizedMorph * 2f * 0.15f; // out
                else
                    eruptExplode = (1f - (normalizedMorph - 0.5f) * 2f) * 0.15f; // back in
            }
            // Combine eruption with fade-in
            float finalExplode = MathF.Max(eruptExplode, poseExplode);
            // Replaces the poseExplode value set above with the larger of the two.
            _shaders.SetUniform(_meshProgram, "uExplode", finalExplode);

            // Bind pose texture
            uint drawTexture = _poseTextures[drawPose];
            _shaders.SetUniform(_meshProgram, "uHasTexture", drawTexture != 0 ? 1 : 0);
            // uHasTexture tells the shader whether to sample unit 2, which is bound only when a
            // texture exists.
            if (drawTexture != 0)
            {
                gl.ActiveTexture(TextureUnit.Texture2);
                gl.BindTexture(TextureTarget.Texture2D, drawTexture);
                _shaders.SetUniform(_meshProgram, "uMeshTexture", 2);
            }

            // Point-sprite rendering while exploded
            if (finalExplode > 0.05f)
            {
                // Above 0.05 the mesh is drawn as points, with ProgramPointSize enabled so the
                // shader can size them; during a morph that holds for normalizedMorph between
                // about 1/6 and 5/6, roughly 0.083 to 0.417 s.
                gl.Enable(EnableCap.ProgramPointSize);
                drawMesh?.Draw(gl, true);
                gl.Disable(EnableCap.ProgramPointSize);
            }
            else
            {
                drawMesh?.Draw(gl);
            }

            _shaders.SetUniform(_meshProgram, "uExplode", 0f);

            // Same orbit timing as the disco ball
            float sonicOrbit = localTime * 0.8f;
            float sonicBounce = MathF.Abs(MathF.Sin(localTime * 2f)) * 0.5f;
            // The shape uses the ball's orbit and bounce timing but sits 0.3 lower and swings
            // wider, with radii 1 and 0.6.
            float sonicBaseH = 0.5f + sonicBounce + sync.Bass * 0.15f;

            float sonicX = MathF.Sin(sonicOrbit) * 1f; // slightly wider swing
            float sonicZ = MathF.Cos(sonicOrbit) * .6f;

            // ── Morphing shape: sphere → cube → wireframe ──
            float morphProgress = Math.Clamp((t - 0.4f) / 0.55f, 0f, 1f);

            MeshData? currentMesh = null;
            float sonicScale = 0.25f;
            float sonicExplode = 0f;
            // morphProgress runs over t 0.4 to 0.95 in thirds: the sphere lasts until t ≈ 0.58 and
            // the cube until t ≈ 0.76, then the wireframe holds to the end; t = 0.7 gives 0.545,
            // the cube.
            if (morphProgress < 0.33f) // Sphere
            {
                currentMesh = _sphereMesh;
                sonicScale = 0.28f + sync.Bass * 0.06f;
            }
            else if (morphProgress < 0.66f) // Cube
            {
                currentMesh = _cubeMesh;
                sonicScale = 0.22f + sync.Bass * 0.04f;
            }
            else // Wireframe
            {
                currentMesh = _wireframeMesh;
                sonicScale = 0.25f + sync.Bass * 0.03f;
            }

            if (currentMesh != null)
            {
                float totalRotate = localTime * 1.5f;
                float sonicTilt = localTime * 0.5f;
                // Scale, spin about Y, a slow X tilt of localTime × 0.15 rad, then translation
                // onto the orbit.
                var sonicModel = Matrix4x4.CreateScale(sonicScale) *
                    Matrix4x4.CreateRotationY(totalRotate) *
                    Matrix4x4.CreateRotationX(sonicTilt * 0.3f) *
                    Matrix4x4.CreateTranslation(sonicX, sonicBaseH, sonicZ);
                MatrixHelper.SetMatrix(gl, _meshProgram, "uModel", sonicModel);

                // The disco-ball flag is also used for the shape and is cleared with uExplode
                // after the draw.
                _shaders.SetUniform(_meshProgram, "uDiscoBall", 1);
                _shaders.SetUniform(_meshProgram, "uExplode", sonicExplode);
                _shaders.SetUniform(_meshProgram, "uHasTexture", 0);
                currentMesh.Draw(gl);
                _shaders.SetUniform(_meshProgram, "uDiscoBall", 0);
                _shaders.SetUniform(_meshProgram, "uExplode", 0f);
            }

            gl.Disable(EnableCap.DepthTest);
        }
        
        // Restore the fullscreen viewport
        gl.Viewport(0, 0, (uint)sync.ScreenWidth, (uint)sync.ScreenHeight);

        // ════════════════════════════════════════════════════════
        // PASS 2.5: patch-a-tron text overlay on top of the 3D scene
        // ════════════════════════════════════════════════════════
        if (t > 0.5f) // visible until end of scene
        {
            // The overlay runs after the full viewport is restored, so the text covers the whole
            // screen on top of the 3D scene.
            if (_patchTextLines > 0)
            {
                // Use overlay font (DynaPuff)
                gl.UseProgram(_bgProgram);
                _shaders.SetGlobalUniforms(_bgProgram, sync, 320f, 256f);
                gl.ActiveTexture(TextureUnit.Texture0);
                // Falls back to CP437 when the DynaPuff atlas failed to load.
                gl.BindTexture(TextureTarget.Texture2D, _dynaPuffFont != 0 ? _dynaPuffFont : _font.FontTexture);
                _shaders.SetUniform(_bgProgram, "uFontTexture", 0);
                gl.ActiveTexture(TextureUnit.Texture5);
                gl.BindTexture(TextureTarget.Texture2D, _patchTextTex);
                _shaders.SetUniform(_bgProgram, "uPatchText", 5);
                _shaders.SetUniform(_bgProgram, "uPatchWidth", _patchTextWidth);
                _shaders.SetUniform(_bgProgram, "uPatchLines", _patchTextLines);
                // With uTextOnly set and SrcAlpha blending below, this second draw of _bgProgram
                // adds only the text over the 3D scene.
                _shaders.SetUniform(_bgProgram, "uTextOnly", 1); // render text without background

                gl.Enable(EnableCap.Blend);
                gl.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
                _shaders.DrawFullscreenQuad();
                gl.Disable(EnableCap.Blend);

                // Cleared so that next frame's first pass draws the full background again.
                _shaders.SetUniform(_bgProgram, "uTextOnly", 0);
            }
        }
        
    }

    public void Unload(GL gl)
    {
        _font?.Dispose();
        // Null pose slots are skipped by the null-conditional call.
        foreach (var pose in _poses) pose?.Dispose();
        _sphereMesh?.Dispose();
        _cubeMesh?.Dispose();
        _wireframeMesh?.Dispose();
        _floorQuad?.Dispose();
        _logoQuad?.Dispose();
    }
}
