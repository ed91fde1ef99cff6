/*
 * Renders the liver scene each frame in three passes: a fullscreen background from the scene's own
 * fragment shader, a depth-tested 3D pass through the shared mesh program, and a second fullscreen
 * pass with uTextOnly set that blends the overlay text on top. Load builds the programs, models,
 * textures and overlay text texture once, and Render reads only SyncData and these fields, so
 * Update does nothing. Scene progress stages the content: the liver converges from a spread-out
 * form until FormationEnd, the tank then grows in, and from BootEnd pipes appear while twenty
 * looping glow particles travel from floor to tank to liver. Mesh-program uniforms persist between
 * draws, so each draw resets the flags it changed.
 */
using System.Numerics;
using Silk.NET.OpenGL;
using PelvaLio.Engine;

namespace PelvaLio.Scenes;

/// <summary>
/// Part 07: Liver factory — formation → tank → pipes, with glowing particles flowing from the floor
/// through the tank to the liver.
/// </summary>
public class Part07Liver : IScene
{
    private ShaderManager _shaders = null!;
    private uint _bgProgram;
    private uint _meshProgram;
    private FontRenderer _font = null!;
    /// <summary>
    /// Stays 0 when the atlas load throws, and Render then binds the FontRenderer's texture in its
    /// place.
    /// </summary>
    private uint _dynaPuffFont;
    private MeshData? _liverMesh;
    private uint _liverTex;
    private MeshData? _tankMesh;
    private uint _tankTex;
    private MeshData? _pipeMesh;
    private uint _pipeTex;
    private MeshData? _floorQuad;
    private MeshData? _particleSphere;
    /// <summary>
    /// Overlay text texture plus its widest line length and its line count, passed to the shader as
    /// uTextWidth and uTextLines.
    /// </summary>
    private uint _overlayTextTex;
    private int _overlayTextWidth;
    private int _overlayTextLines;

    /// <summary>
    /// Progress thresholds: formation runs from 0 to 0.22, the tank grows in from 0.22 to 0.30, and
    /// at 0.30 pipes and particles start and the camera changes phase.
    /// </summary>
    private const float FormationEnd = 0.22f;
    private const float BootEnd = 0.30f;

    public string Name => "Part 07: Liver Factory";

    public void Load(GL gl, ShaderManager shaders, AssetManager assets)
    {
        _shaders = shaders;
        _font = new FontRenderer(gl, 40, 22);
        // A failed load is swallowed and leaves the handle at 0, which is the fallback signal
        // checked in Render.
        try { _dynaPuffFont = assets.LoadTexture("fonts/dynapuff-atlas-64px.png", false, true); }
        catch { }

        _bgProgram = shaders.LoadProgram("part07_liver",
            "common/fullscreen_quad.vert", "scene/part07_liver.frag");
        _meshProgram = shaders.GetProgram("mesh");

        _liverMesh = assets.LoadModel(gl, "liver-3d.glb");
        _liverTex = assets.LoadModelTexture(gl, "liver-3d.glb");
        _tankMesh = assets.LoadModel(gl, "tank.glb");
        _tankTex = assets.LoadModelTexture(gl, "tank.glb");
        _pipeMesh = assets.LoadModel(gl, "pipe.glb");
        _pipeTex = assets.LoadModelTexture(gl, "pipe.glb");
        _floorQuad = PrimitiveMeshes.CreateQuad(gl, 24f);
        _particleSphere = PrimitiveMeshes.CreateSphere(gl, 24, 16);

        _overlayTextTex = assets.TextData.GetMultiLineTexture("overlays.liver", out var lineLengths);
        // Max throws on an empty sequence, so no lines gives width 1 and a line count of 0.
        _overlayTextWidth = lineLengths.Length > 0 ? lineLengths.Max() : 1;
        _overlayTextLines = lineLengths.Length;
    }

    public void Update(SyncData sync) { }

    public void Render(GL gl, SyncData sync)
    {
        float t = sync.SceneLocalTime;
        float p = sync.SceneProgress;
        int w = sync.ScreenWidth, h = sync.ScreenHeight;
        // A zero width falls back to a 16:9 aspect.
        float aspect = w > 0 ? (float)w / h : 16f / 9f;

        gl.UseProgram(_bgProgram);
        _shaders.SetGlobalUniforms(_bgProgram, sync, w, h);
        gl.ActiveTexture(TextureUnit.Texture0);
        gl.BindTexture(TextureTarget.Texture2D, _dynaPuffFont != 0 ? _dynaPuffFont : _font.FontTexture);
        _shaders.SetUniform(_bgProgram, "uFontTexture", 0);
        gl.ActiveTexture(TextureUnit.Texture4);
        gl.BindTexture(TextureTarget.Texture2D, _overlayTextTex);
        _shaders.SetUniform(_bgProgram, "uTextData", 4);
        _shaders.SetUniform(_bgProgram, "uTextWidth", _overlayTextWidth);
        _shaders.SetUniform(_bgProgram, "uTextLines", _overlayTextLines);
        // uTextOnly is reset to 0 at the end of Render, so this pass draws the full background,
        // not just the text.
        _shaders.DrawFullscreenQuad();

        // 3D pass
        gl.UseProgram(_meshProgram);
        gl.Enable(EnableCap.DepthTest);
        // Culling is off so both faces of every mesh are drawn.
        gl.Disable(EnableCap.CullFace);

        GetCamera(p, t, out var camPos, out var lookAt, out float fov);

        var view = Matrix4x4.CreateLookAt(camPos, lookAt, Vector3.UnitY);
        var proj = Matrix4x4.CreatePerspectiveFieldOfView(
            fov * MathF.PI / 180f, aspect, 0.5f, 100f);

        MatrixHelper.SetMatrix(gl, _meshProgram, "uView", view);
        MatrixHelper.SetMatrix(gl, _meshProgram, "uProjection", proj);
        _shaders.SetUniform(_meshProgram, "uCameraPos", camPos.X, camPos.Y, camPos.Z);
        _shaders.SetUniform(_meshProgram, "uBass", sync.Bass);
        _shaders.SetUniform(_meshProgram, "uTime", sync.Time);
        // The mesh program is also used by other scenes, so the reveal uniforms are set to fixed
        // values every frame instead of relying on what was left behind.
        _shaders.SetUniform(_meshProgram, "uRevealY", -999f);
        _shaders.SetUniform(_meshProgram, "uRevealMode", 0);

        // Floor — liquid surface
        if (_floorQuad != null)
        {
            // System.Numerics matrices apply left to right, so the quad is rotated by -π/2 about X
            // and then placed at the origin by the zero translation.
            var floorModel = Matrix4x4.CreateRotationX(-MathF.PI / 2f) *
                       Matrix4x4.CreateTranslation(0f, 0f, 0f);
            MatrixHelper.SetMatrix(gl, _meshProgram, "uModel", floorModel);
            _shaders.SetUniform(_meshProgram, "uLightDir", 0.2f, 0.4f, 0.3f);
            _shaders.SetUniform(_meshProgram, "uLiquidFloor", 1);
            _shaders.SetUniform(_meshProgram, "uMadCircles", 0);
            _shaders.SetUniform(_meshProgram, "uDiscoBall", 0);
            _shaders.SetUniform(_meshProgram, "uExplode", 0f);
            _shaders.SetUniform(_meshProgram, "uHasTexture", 0);
            _shaders.SetUniform(_meshProgram, "uParticleGlow", 0);
            _shaders.SetUniform(_meshProgram, "uParticleTint", 0f, 0f, 0f);
            _floorQuad.Draw(gl, positionsOnly: false);
            // The liquid-floor flag applies only to the floor, so it is cleared before any other
            // mesh draws.
            _shaders.SetUniform(_meshProgram, "uLiquidFloor", 0);
        }

        // Liver — formation from particles, then slow spin
        if (_liverMesh != null)
        {
            float offsetX = 0f;
            float scale = 0.9f;

            // During formation the liver starts spread out and small and converges: at p 0 offsetX
            // is 4.5 and scale 0.4, at p 0.11 fp is 0.5 giving offsetX 2.25 and scale 0.65, and at
            // FormationEnd offsetX is 0 and scale 0.9, matching the defaults.
            if (p < FormationEnd)
            {
                float fp = p / FormationEnd;
                offsetX = (1f - fp) * 4.5f;
                scale = 0.4f + fp * 0.5f;
            }
            else
            {
                // After formation the scale pulses by ±0.015 at 1.5 rad/s and adds 0.02 times the
                // bass level.
                scale += MathF.Sin(t * 1.5f) * 0.015f + sync.Bass * 0.02f;
            }

            // Scale first, then a 10° tilt about Z, then a yaw that starts at -25° and turns 4°
            // per second, then placement at (-0.8, 1.8, -1), the point the particles' last leg
            // heads for.
            var model = Matrix4x4.CreateScale(scale) *
                        Matrix4x4.CreateRotationZ(10f * MathF.PI / 180f) *
                        Matrix4x4.CreateRotationY((-25f + t * 4f) * MathF.PI / 180f) *
                        Matrix4x4.CreateTranslation(-0.8f, 1.8f, -1f);

            MatrixHelper.SetMatrix(gl, _meshProgram, "uModel", model);
            _shaders.SetUniform(_meshProgram, "uLightDir", 0.5f, 0.8f, 0.6f);
            _shaders.SetUniform(_meshProgram, "uDiscoBall", 0);
            _shaders.SetUniform(_meshProgram, "uMadCircles", 0);
            // The formation offset doubles as the explode amount; glow stays on while it is above
            // 0.5, which is while fp is below about 0.89.
            _shaders.SetUniform(_meshProgram, "uExplode", offsetX);
            _shaders.SetUniform(_meshProgram, "uParticleGlow", offsetX > 0.5f ? 1 : 0);
            BindTexture(gl, _liverTex);

            // While offsetX is above 0.3 (p below about 0.205) the liver is drawn with
            // positionsOnly and blending; after that it is drawn as a normal textured mesh.
            if (offsetX > 0.3f)
            {
                gl.Enable(EnableCap.Blend);
                _liverMesh.Draw(gl, positionsOnly: true);
                gl.Disable(EnableCap.Blend);
            }
            else
            {
                _liverMesh.Draw(gl);
            }

            // Reset so the tank and pipes draw unexploded and without glow.
            _shaders.SetUniform(_meshProgram, "uExplode", 0f);
            _shaders.SetUniform(_meshProgram, "uParticleGlow", 0);
        }

        // factoryT ramps from 0 to 1 as p goes from FormationEnd to BootEnd (0.08 wide), e.g. p
        // 0.26 gives 0.5; Max only bounds it below, so the clamp caps it at 1.
        float factoryT = MathF.Max(0f, (p - FormationEnd) / 0.08f);
        factoryT = Math.Clamp(factoryT, 0f, 1f);

        if (_tankMesh != null && factoryT > 0f)
        {
            float tankBreath = 1f + sync.Bass * 0.05f;
            // The tank grows from zero size to 1.45 as factoryT rises, swells by 5% of the bass
            // level, and sits at (2.5, 1.4, -3), near the centre the particles loop around.
            var model = Matrix4x4.CreateScale(1.45f * factoryT * tankBreath) *
                        Matrix4x4.CreateRotationY(28f * MathF.PI / 180f) *
                        Matrix4x4.CreateTranslation(2.5f, 1.4f, -3f);
            MatrixHelper.SetMatrix(gl, _meshProgram, "uModel", model);
            _shaders.SetUniform(_meshProgram, "uLightDir", 0.4f, 0.8f, 0.5f);
            _shaders.SetUniform(_meshProgram, "uDiscoBall", 0);
            _shaders.SetUniform(_meshProgram, "uExplode", 0f);
            BindTexture(gl, _tankTex);
            _tankMesh.Draw(gl);
        }

        // Pipes
        float pipeT = Math.Clamp((p - BootEnd) / 0.06f, 0f, 1f);
        if (_pipeMesh != null && pipeT > 0f)
        {
            _shaders.SetUniform(_meshProgram, "uDiscoBall", 0);
            _shaders.SetUniform(_meshProgram, "uExplode", 0f);
            BindTexture(gl, _pipeTex);
            // Five placements of one pipe mesh; rotations are in radians, so 1.57 is about a
            // quarter turn about Y.
            DrawPipe(gl, new Vector3(0.8f, 0.3f, -2.2f), new Vector3(0f, 0f, 0f), 0.7f * pipeT);
            DrawPipe(gl, new Vector3(3.8f, 2.2f, -3f), new Vector3(0f, 1.57f, 0f), 0.6f * pipeT);
            DrawPipe(gl, new Vector3(0f, 0.2f, -1f), new Vector3(0f, 0.7f, 0.1f), 0.8f * pipeT);
            DrawPipe(gl, new Vector3(-1f, 1f, 0f), new Vector3(0.3f, -0.4f, 0f), 0.55f * pipeT);
            DrawPipe(gl, new Vector3(3.5f, 1f, -5f), new Vector3(0f, 0.2f, 0f), 0.65f * pipeT);
        }

        // Particles flowing from the floor through the tank to the liver after boot
        if (_particleSphere != null && p > BootEnd)
        {
            _shaders.SetUniform(_meshProgram, "uHasTexture", 0);
            _shaders.SetUniform(_meshProgram, "uDiscoBall", 0);
            gl.Enable(EnableCap.Blend);

            // Fixed seeds make each particle's path repeat identically from frame to frame; the
            // array holds exactly the 20 entries the loop reads.
            float[] seeds = { 0.17f, 0.53f, 0.31f, 0.79f, 0.42f, 0.68f, 0.11f, 0.91f,
                              0.26f, 0.64f, 0.48f, 0.85f, 0.07f, 0.73f, 0.39f, 0.57f,
                              0.22f, 0.88f, 0.35f, 0.61f };

            for (int i = 0; i < 20; i++)
            {
                float seed = seeds[i];
                // Each particle loops its path at a rate from 0.08 to 0.20 cycles per second,
                // offset by its seed: seed 0.17 gives rate 0.1004, so at t 5 pt is 0.672, which
                // lands in the third leg at tp 0.18.
                float spawnRate = 0.08f + seed * 0.12f;
                float pt = (seed + t * spawnRate) % 1f;

                Vector3 particlePos;
                // Three legs: below 0.3 a straight line from near the floor to (2.5, 1.5, -3);
                // from 0.3 to 0.6 one full turn around the tank axis while rising; from 0.6 a
                // straight line toward the liver's position.
                if (pt < 0.3f)
                {
                    float tp = pt / 0.3f;
                    particlePos = Vector3.Lerp(new Vector3(1.8f + seed * 0.4f, 0.1f, -2f - seed * 0.5f),
                                         new Vector3(2.5f, 1.5f, -3f), tp);
                }
                else if (pt < 0.6f)
                {
                    float tp = (pt - 0.3f) / 0.3f;
                    float angle = tp * MathF.PI * 2f + seed * MathF.PI * 2f;
                    float radius = 0.5f + seed * 0.4f;
                    particlePos = new Vector3(
                        2.5f + MathF.Cos(angle) * radius,
                        1.2f + tp * 1.2f + seed * 0.3f,
                        -3f + MathF.Sin(angle) * radius);
                }
                else
                {
                    float tp = (pt - 0.6f) / 0.4f;
                    particlePos = Vector3.Lerp(new Vector3(2f + seed * 0.2f, 2f, -2.5f),
                                         new Vector3(-0.8f + seed * 0.3f, 1.8f + seed * 0.2f, -1f), tp);
                }

                // A small per-particle wobble of up to 0.08 in X and 0.06 in Y, with its own
                // frequency and phase.
                particlePos.X += MathF.Sin(t * (1.5f + seed * 2f) + seed * 10f) * 0.08f;
                particlePos.Y += MathF.Cos(t * (1.2f + seed * 1.5f) + seed * 7f) * 0.06f;

                // Sphere scale runs from 0.015 to 0.04 by seed; for the seeds used it spans about
                // 0.017 to 0.038.
                var model = Matrix4x4.CreateScale(0.015f + seed * 0.025f) *
                            Matrix4x4.CreateTranslation(particlePos);
                MatrixHelper.SetMatrix(gl, _meshProgram, "uModel", model);

                _shaders.SetUniform(_meshProgram, "uParticleGlow", 1);
                float colR, colG, colB;
                // Tint follows the leg: orange rising from the floor, green while circling the
                // tank, yellow-green heading to the liver.
                if (pt < 0.3f) { colR = 0.8f; colG = 0.4f; colB = 0.1f; }
                else if (pt < 0.6f) { colR = 0.2f; colG = 0.8f; colB = 0.15f; }
                else { colR = 0.7f; colG = 0.8f; colB = 0.2f; }
                _shaders.SetUniform(_meshProgram, "uParticleTint", colR, colG, colB);
                _shaders.SetUniform(_meshProgram, "uExplode", 0.2f + seed * 0.15f);
                _particleSphere.Draw(gl, positionsOnly: true);
            }

            // Restore blending, glow, tint and explode so the overlay pass and later draws start
            // from neutral values.
            gl.Disable(EnableCap.Blend);
            _shaders.SetUniform(_meshProgram, "uParticleGlow", 0);
            _shaders.SetUniform(_meshProgram, "uParticleTint", 0f, 0f, 0f);
            _shaders.SetUniform(_meshProgram, "uExplode", 0f);
        }

        // Depth testing is turned off so the text overlay covers the 3D content.
        gl.Disable(EnableCap.DepthTest);

        gl.UseProgram(_bgProgram);
        _shaders.SetGlobalUniforms(_bgProgram, sync, w, h);
        gl.ActiveTexture(TextureUnit.Texture0);
        gl.BindTexture(TextureTarget.Texture2D, _dynaPuffFont != 0 ? _dynaPuffFont : _font.FontTexture);
        _shaders.SetUniform(_bgProgram, "uFontTexture", 0);
        gl.ActiveTexture(TextureUnit.Texture4);
        gl.BindTexture(TextureTarget.Texture2D, _overlayTextTex);
        _shaders.SetUniform(_bgProgram, "uTextData", 4);
        _shaders.SetUniform(_bgProgram, "uTextWidth", _overlayTextWidth);
        _shaders.SetUniform(_bgProgram, "uTextLines", _overlayTextLines);
        // uTextOnly makes this second pass draw only the text, blended over the frame; it is
        // cleared afterwards so the next frame's first pass draws the background.
        _shaders.SetUniform(_bgProgram, "uTextOnly", 1);
        gl.Enable(EnableCap.Blend);
        gl.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
        _shaders.DrawFullscreenQuad();
        gl.Disable(EnableCap.Blend);
        _shaders.SetUniform(_bgProgram, "uTextOnly", 0);
    }

    /// <summary>
    /// Sets a model matrix and light direction and zeroes the per-draw effect flags in one call.
    /// </summary>
    private void SetMeshUniforms(GL gl, Matrix4x4 model, float lx, float ly, float lz)
    {
        MatrixHelper.SetMatrix(gl, _meshProgram, "uModel", model);
        _shaders.SetUniform(_meshProgram, "uLightDir", lx, ly, lz);
        _shaders.SetUniform(_meshProgram, "uDiscoBall", 0);
        _shaders.SetUniform(_meshProgram, "uMadCircles", 0);
        _shaders.SetUniform(_meshProgram, "uExplode", 0f);
        _shaders.SetUniform(_meshProgram, "uHasTexture", 0);
        _shaders.SetUniform(_meshProgram, "uParticleGlow", 0);
    }

    /// <summary>
    /// A texture handle of 0 means the mesh has none: only uHasTexture is cleared, and otherwise
    /// the texture is bound on unit 3 for uMeshTexture.
    /// </summary>
    private void BindTexture(GL gl, uint tex)
    {
        bool has = tex != 0;
        _shaders.SetUniform(_meshProgram, "uHasTexture", has ? 1 : 0);
        if (has)
        {
            gl.ActiveTexture(TextureUnit.Texture3);
            gl.BindTexture(TextureTarget.Texture2D, tex);
            _shaders.SetUniform(_meshProgram, "uMeshTexture", 3);
        }
    }

    /// <summary>
    /// Builds scale, then X, Y and Z rotations in radians, then translation; it dereferences
    /// _pipeMesh with !, so callers must check it for null first, as Render does.
    /// </summary>
    private void DrawPipe(GL gl, Vector3 pos, Vector3 rot, float scale)
    {
        var model = Matrix4x4.CreateScale(scale) *
                    Matrix4x4.CreateRotationX(rot.X) *
                    Matrix4x4.CreateRotationY(rot.Y) *
                    Matrix4x4.CreateRotationZ(rot.Z) *
                    Matrix4x4.CreateTranslation(pos);
        MatrixHelper.SetMatrix(gl, _meshProgram, "uModel", model);
        _pipeMesh!.Draw(gl);
    }

    /// <summary>
    /// Four camera phases by progress: until BootEnd a wide static shot with slow drift; up to 0.55
    /// a dolly in, e.g. progress 0.425 gives tp 0.5 and position (3.25, 2.0, 7.75); up to 0.75 a
    /// closer shot on the tank with a slow circular drift; after that a pull back while the look-at
    /// point shifts toward the liver.
    /// </summary>
    private static void GetCamera(float progress, float t,
        out Vector3 camPos, out Vector3 lookAt, out float fov)
    {
        if (progress < BootEnd)
        {
            camPos = new Vector3(4.5f, 2.2f, 8.5f);
            lookAt = new Vector3(0f, 1f, -1.5f);
            fov = 48f;
            camPos.X += MathF.Sin(t * 0.12f) * 0.2f;
            camPos.Y += MathF.Sin(t * 0.08f) * 0.08f;
        }
        else if (progress < 0.55f)
        {
            float tp = (progress - BootEnd) / 0.25f;
            camPos = Vector3.Lerp(new Vector3(4.5f, 2.2f, 8.5f), new Vector3(2f, 1.8f, 7f), tp);
            lookAt = new Vector3(0.5f, 1f, -1.8f);
            fov = 44f;
        }
        else if (progress < 0.75f)
        {
            camPos = new Vector3(3f, 1.6f, 5f);
            lookAt = new Vector3(2f, 1f, -2f);
            fov = 38f;
            camPos.X += MathF.Sin(t * 0.15f) * 0.3f;
            camPos.Z += MathF.Cos(t * 0.15f) * 0.15f;
        }
        else
        {
            float tp = (progress - 0.75f) / 0.25f;
            camPos = Vector3.Lerp(new Vector3(3f, 1.6f, 5f), new Vector3(-1f, 3f, 4f), tp);
            lookAt = Vector3.Lerp(new Vector3(2f, 1f, -2f), new Vector3(0f, 1.5f, -1f), tp);
            fov = 48f;
        }
    }

    /// <summary>
    /// Null-conditional calls let Unload run even if Load stopped partway.
    /// </summary>
    public void Unload(GL gl)
    {
        _font?.Dispose();
        _liverMesh?.Dispose();
        _tankMesh?.Dispose();
        _pipeMesh?.Dispose();
        _floorQuad?.Dispose();
        _particleSphere?.Dispose();
    }
}
