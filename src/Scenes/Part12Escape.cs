/*
 * Draws the escape scene: a fullscreen background shader with two lines of overlay text, and from
 * SceneProgress 0.40 a 3D room drawn with the shared mesh program. Inside the room a floor is
 * drawn first, then one figure chosen by progress. The older man comes first, then a flicker
 * between him and the young man from 0.55, the young man alone after 0.66, and from 0.75 a sphere
 * that the shader pushes outward as glowing points. The camera backs away in two steps tied to
 * progress. Update is empty, and Render derives every step from SceneProgress and sync.Time.
 */
using System.Numerics;
using Silk.NET.OpenGL;
using PelvaLio.Engine;



namespace PelvaLio.Scenes;



/// <summary>

/// Part 12: The Escape

/// Scene: Man in a room glitches into a young man, then bursts into particles

/// Assets: Man model, young man model

/// </summary>

public class Part12Escape : IScene

{

    public string Name => "Part 12: Escape";



    private ShaderManager _shaders = null!;

    private uint _bgProgram;

    private uint _meshProgram;

    private MeshData? _manMesh;

    private uint _manTexture;

    private MeshData? _youngMesh;

    private uint _youngTexture;

    /// <summary>
    /// Dense sphere drawn in place of a figure mesh for the particle burst.
    /// </summary>
    private MeshData? _explosionSphere;

    /// <summary>
    /// 20-unit quad laid flat as the room floor.
    /// </summary>
    private MeshData? _floorQuad;

    /// <summary>
    /// Bebas atlas; 0 when loading failed.
    /// </summary>
    private uint _fontTexture;
    private uint _escapeTextTex;
    private int _escapeTextWidth;
    private int _escapeTextLines;



    public void Load(GL gl, ShaderManager shaders, AssetManager assets)

    {

        _shaders = shaders;

        _bgProgram = shaders.LoadProgram(

            "part12_escape",

            "common/fullscreen_quad.vert",

            "scene/part12_escape.frag");

        _meshProgram = shaders.GetProgram("mesh");



        // Explosion sphere for flash burst (higher poly for smooth displacement)
        _explosionSphere = PrimitiveMeshes.CreateSphere(gl, 80, 60);

        // Floor quad for the room scene
        _floorQuad = PrimitiveMeshes.CreateQuad(gl, 20f);

        try { _fontTexture = assets.LoadTexture("fonts/bebas-atlas-64px.png", false, true); } catch { }

        var td = assets.TextData;
        string[] escapeLines = { td.GetText("overlays.escape.0"), td.GetText("overlays.escape.1") };
        // The discarded out value is not needed; the width is kept for uTextWidth, and the line
        // count is fixed at 2.
        _escapeTextTex = td.CreatePackedTexture(escapeLines, out _, out _escapeTextWidth);
        _escapeTextLines = escapeLines.Length;
        _manMesh = assets.LoadModel(gl, "beer-gut-standing-textured.glb");
        _manTexture = assets.LoadModelTexture(gl, "beer-gut-standing-textured.glb");
        _youngMesh = assets.LoadModel(gl, "young-man-1996-textured.glb");
        _youngTexture = assets.LoadModelTexture(gl, "young-man-1996-textured.glb");

    }



    public void Update(SyncData sync)

    {

    }



    public void Render(GL gl, SyncData sync)

    {

        float progress = sync.SceneProgress;



        // Background

        gl.UseProgram(_bgProgram);

        _shaders.SetGlobalUniforms(_bgProgram, sync, sync.ScreenWidth, sync.ScreenHeight);
        // Font and text go on units 1 and 2, and each is bound only when its handle is nonzero;
        // unit 0 is not bound here.
        if (_fontTexture != 0) {
            gl.ActiveTexture(TextureUnit.Texture1);
            gl.BindTexture(TextureTarget.Texture2D, _fontTexture);
            _shaders.SetUniform(_bgProgram, "uFontTexture", 1);
        }
        if (_escapeTextTex != 0) {
            gl.ActiveTexture(TextureUnit.Texture2);
            gl.BindTexture(TextureTarget.Texture2D, _escapeTextTex);
            _shaders.SetUniform(_bgProgram, "uTextData", 2);
            _shaders.SetUniform(_bgProgram, "uTextWidth", _escapeTextWidth);
            _shaders.SetUniform(_bgProgram, "uTextLines", _escapeTextLines);
        }
        // The background is drawn for the whole scene; everything below only adds 3D on top after
        // 0.40.
        _shaders.DrawFullscreenQuad();



        // 3D man model - visible from the "room" phase onwards

        if (progress > 0.40f && _manMesh != null)

        {

            gl.UseProgram(_meshProgram);

            gl.Enable(EnableCap.DepthTest);

            gl.Disable(EnableCap.CullFace);



            // Camera pulls back through the room phase and the gravity flip

            float room_t = Math.Clamp((progress - 0.40f) / 0.22f, 0f, 1f);

            // room_t ramps over 0.40–0.62 and gravity_t over 0.70–0.75, both clamped to 0..1.
            float gravity_t = Math.Clamp((progress - 0.70f) / 0.05f, 0f, 1f);



            // Camera stays at ground level throughout room scene
            float manBaseY = 1.1f;

            // 0.5 at 0.40, 2.0 from 0.62, 3.0 from 0.75.
            float eyeDistance = 0.5f + room_t * 1.5f + gravity_t * 1.0f;

            // Example: progress 0.51 gives room_t 0.5 and gravity_t 0, so the eye is 1.25 units in
            // front of the figure at height 1.1, looking level.
            Vector3 eye = new Vector3(0f, manBaseY, eyeDistance);

            Vector3 target = new Vector3(0f, manBaseY, 0f);



            Matrix4x4 view = Matrix4x4.CreateLookAt(eye, target, Vector3.UnitY);
            // PI / 3.6 is a 50 degree vertical field of view; the near plane is 0.5 and the far
            // plane 50.
            Matrix4x4 projection = Matrix4x4.CreatePerspectiveFieldOfView(
                MathF.PI / 3.6f,
                sync.ScreenWidth > 0 ? (float)sync.ScreenWidth / sync.ScreenHeight : 16f / 9f,
                0.5f, 50f);

            // Room floor
            if (_floorQuad != null)

            {

                // Rotating -90 degrees about X lays the quad flat; the zero translation leaves it
                // centred at the origin under the figure.
                Matrix4x4 floorModel =

                    Matrix4x4.CreateRotationX(-MathF.PI / 2f) *

                    Matrix4x4.CreateTranslation(0f, 0f, 0f);



                MatrixHelper.SetMatrix(gl, _meshProgram, "uModel", floorModel);

                MatrixHelper.SetMatrix(gl, _meshProgram, "uView", view);

                MatrixHelper.SetMatrix(gl, _meshProgram, "uProjection", projection);



                _shaders.SetUniform(_meshProgram, "uLightDir", 0f, 1f, 0f);

                _shaders.SetUniform(_meshProgram, "uCameraPos", eye.X, eye.Y, eye.Z);

                _shaders.SetUniform(_meshProgram, "uBass", sync.Bass);

                _shaders.SetUniform(_meshProgram, "uTime", sync.Time);

                _shaders.SetUniform(_meshProgram, "uDiscoBall", 0);

                // uMadCircles is raised only for the floor draw and cleared right after, so the
                // figures are drawn without it.
                _shaders.SetUniform(_meshProgram, "uMadCircles", 1);

                _shaders.SetUniform(_meshProgram, "uExplode", 0f);

                // The floor is drawn untextured.
                _shaders.SetUniform(_meshProgram, "uHasTexture", 0);

                _floorQuad.Draw(gl, useTextures: false);

                _shaders.SetUniform(_meshProgram, "uMadCircles", 0);

            }



            // Man model

            MatrixHelper.SetMatrix(gl, _meshProgram, "uView", view);

            // View and projection are set again here so they are in place even when the floor quad
            // is null.
            MatrixHelper.SetMatrix(gl, _meshProgram, "uProjection", projection);

            _shaders.SetUniform(_meshProgram, "uLightDir", 0.5f, 1.2f, 0.8f);

            _shaders.SetUniform(_meshProgram, "uCameraPos", eye.X, eye.Y, eye.Z);

            _shaders.SetUniform(_meshProgram, "uBass", sync.Bass);

            _shaders.SetUniform(_meshProgram, "uTime", sync.Time);

            _shaders.SetUniform(_meshProgram, "uDiscoBall", 0);

            // Glitch between man and young man, then transform into young man (progress ~0.55)
            bool useYoungMan = false;
            if (progress > 0.55f && _youngMesh != null)
            {
                // Example: progress 0.605 gives glitchT 0.5 and glitchSpeed 7.5, so the figure
                // swaps whenever sin(Time * 7.5) changes sign, about every 0.42 s. By 0.66 the
                // speed reaches 13.5.
                float glitchT = (progress - 0.55f) / 0.11f; // 0.55 → 0.66
                float glitchSpeed = 1.5f + glitchT * 12f;
                useYoungMan = MathF.Sin(sync.Time * glitchSpeed) > 0f;
                // After glitch cycle completes, stay as young man
                if (progress > 0.66f)
                    useYoungMan = true;
            }

            // Explode is cleared before the figure branch, so the man and the young man are drawn
            // unexploded.
            _shaders.SetUniform(_meshProgram, "uExplode", 0f);

            // From 0.75 the figure bursts into glowing particles
            bool inBallPhase = progress >= 0.75f;

            // The burst takes priority over useYoungMan; with no sphere, the young man or man
            // branch draws instead.
            if (inBallPhase && _explosionSphere != null)
            {
                // Example: progress 0.875 gives convergeT 0.5 and uExplode 0.6; at progress 1.0 it
                // reaches 1.2.
                float convergeT = (progress - 0.75f) / 0.25f; // 0.75 → 1.0
                convergeT = Math.Clamp(convergeT, 0f, 1f);
                float ballScale = 0.6f;

                // Uses the same 0.6 scale and lift as the young man, so the burst sits where he
                // stood.
                Matrix4x4 youngManModel =
                    Matrix4x4.CreateScale(ballScale) *
                    Matrix4x4.CreateTranslation(0f, 0.96f * ballScale, 0f);

                MatrixHelper.SetMatrix(gl, _meshProgram, "uModel", youngManModel);

                bool hasYoungTex = _youngTexture != 0;
                _shaders.SetUniform(_meshProgram, "uHasTexture", hasYoungTex ? 1 : 0);
                // The young man's texture is bound for the sphere as well, on unit 2.
                if (hasYoungTex)
                {
                    gl.ActiveTexture(TextureUnit.Texture2);
                    gl.BindTexture(TextureTarget.Texture2D, _youngTexture);
                    _shaders.SetUniform(_meshProgram, "uMeshTexture", 2);
                }

                _shaders.SetUniform(_meshProgram, "uDiscoBall", 0);
                _shaders.SetUniform(_meshProgram, "uParticleGlow", 1);
                _shaders.SetUniform(_meshProgram, "uExplode", convergeT * 1.2f);
                // Program point size is enabled only around this draw, so the shader can set point
                // sizes for the particles.
                gl.Enable(EnableCap.ProgramPointSize);
                _explosionSphere.Draw(gl, useTextures: true);
                gl.Disable(EnableCap.ProgramPointSize);
                // Particle glow and explode are reset so no later draw with the mesh program
                // inherits them.
                _shaders.SetUniform(_meshProgram, "uParticleGlow", 0);
                _shaders.SetUniform(_meshProgram, "uExplode", 0f);
            }
            else if (useYoungMan && _youngMesh != null)

            {
                float ymScale = 0.6f;

                // The lift is 0.96 times the scale, 0.576 here, so the translation grows with the
                // model's size.
                Matrix4x4 youngManModel =
                    Matrix4x4.CreateScale(ymScale) *
                    Matrix4x4.CreateTranslation(0f, 0.96f * ymScale, 0f);

                MatrixHelper.SetMatrix(gl, _meshProgram, "uModel", youngManModel);

                bool hasYoungTex = _youngTexture != 0;
                _shaders.SetUniform(_meshProgram, "uHasTexture", hasYoungTex ? 1 : 0);
                if (hasYoungTex)
                {
                    gl.ActiveTexture(TextureUnit.Texture2);
                    gl.BindTexture(TextureTarget.Texture2D, _youngTexture);
                    _shaders.SetUniform(_meshProgram, "uMeshTexture", 2);
                }

                _youngMesh.Draw(gl, useTextures: false);

            }
            else

            {

                // The man is scaled slightly larger at 0.65, which gives a lift of 0.624.
                float manScale = 0.65f;

                Matrix4x4 manModel =

                    Matrix4x4.CreateScale(manScale) *

                    Matrix4x4.CreateTranslation(0f, 0.96f * manScale, 0f);



                MatrixHelper.SetMatrix(gl, _meshProgram, "uModel", manModel);

                bool hasMeshTexture = _manTexture != 0;
                _shaders.SetUniform(_meshProgram, "uHasTexture", hasMeshTexture ? 1 : 0);
                if (hasMeshTexture)
                {
                    gl.ActiveTexture(TextureUnit.Texture2);
                    gl.BindTexture(TextureTarget.Texture2D, _manTexture);
                    _shaders.SetUniform(_meshProgram, "uMeshTexture", 2);
                }

                _manMesh.Draw(gl, useTextures: false);

            }



            // Depth testing is turned off again for whatever draws after this scene.
            gl.Disable(EnableCap.DepthTest);

        }



    }



    public void Unload(GL gl)

    {

        // Releases the four meshes and the packed text texture created in Load.
        _manMesh?.Dispose();

        _youngMesh?.Dispose();
        _explosionSphere?.Dispose();
        _floorQuad?.Dispose();
        gl.DeleteTexture(_escapeTextTex);

    }

}
