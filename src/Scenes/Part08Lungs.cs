/*
 * Renders the lungs scene: a fullscreen background, then a breathing lung model that converges
 * from a blown-apart glowing point form into its textured mesh, rising air bubbles, a blended
 * smoke layer early on and blended overlay text later. Scene progress p stages everything: the
 * lungs appear after 0.15 and finish converging by 0.35, bubbles start after 0.3, smoke shows
 * below 0.42 and text above 0.28. The mesh program is shared with other scenes, so each pass sets
 * the uniforms it relies on and resets those it changed.
 */
using System.Numerics;
using Silk.NET.OpenGL;
using PelvaLio.Engine;

namespace PelvaLio.Scenes;

/// <summary>
/// Part 08: Lungs — breathing lung model assembling from particles, rising air bubbles, smoke and text overlays.
/// </summary>
public class Part08Lungs : IScene
{
    private ShaderManager _shaders = null!;
    private uint _bgProgram;
    private uint _meshProgram;
    /// <summary>
    /// Stays 0 when the atlas load throws.
    /// </summary>
    private uint _bebasFont;
    private MeshData? _lungsMesh;
    private uint _lungsTex;
    private MeshData? _airParticles;
    private uint _overlayTextTex;
    private int _overlayTextWidth;
    private int _overlayTextLines;

    public string Name => "Part 08: Lungs";

    public void Load(GL gl, ShaderManager shaders, AssetManager assets)
    {
        _shaders = shaders;
        _bgProgram = shaders.LoadProgram("part08_lungs",
            "common/fullscreen_quad.vert", "scene/part08_lungs.frag");
        _meshProgram = shaders.GetProgram("mesh");

        try { _bebasFont = assets.LoadTexture("fonts/bebas-atlas-64px.png", false, true); }
        catch { }

        _overlayTextTex = assets.TextData.GetMultiLineTexture("overlays.lungs", out var lineLengths);
        // Max throws on an empty sequence, so no lines gives width 1 and a line count of 0.
        _overlayTextWidth = lineLengths.Length > 0 ? lineLengths.Max() : 1;
        _overlayTextLines = lineLengths.Length;

        _airParticles = PrimitiveMeshes.CreateSphere(gl, 16, 12);
        _lungsMesh = assets.LoadModel(gl, "lungs-3d.glb");
        _lungsTex = assets.LoadModelTexture(gl, "lungs-3d.glb");
    }

    public void Update(SyncData sync) { }

    public void Render(GL gl, SyncData sync)
    {
        float t = sync.SceneLocalTime;
        float p = sync.SceneProgress;
        int w = sync.ScreenWidth;
        int h = sync.ScreenHeight;
        // A zero width falls back to a 16:9 aspect.
        float aspect = w > 0 ? (float)w / h : 16f / 9f;

        _shaders.SetGlobalUniforms(_bgProgram, sync, w, h);
        _shaders.RenderFullscreenQuad(_bgProgram);

        if (_lungsMesh != null)
        {
            gl.UseProgram(_meshProgram);
            gl.Enable(EnableCap.DepthTest);
            gl.Disable(EnableCap.CullFace);

            // The sine is clipped at 0 and raised to the power 2.5, giving a sharp inhale pulse
            // followed by a rest for half of each period (about 3.5 s); a sine of 0.5 gives about
            // 0.18.
            float breathCycle = MathF.Pow(MathF.Max(MathF.Sin(t * 1.8f), 0f), 2.5f);
            // Base scale 0.5, plus up to 0.06 from breathing and 0.03 times the bass level.
            float lungScale = 0.5f + sync.Bass * 0.03f + breathCycle * 0.06f;

            var camPos = new Vector3(MathF.Sin(t * 0.1f) * 0.15f, 0.1f,
                                     2f + Math.Clamp(p * 0.5f, 0f, 0.3f));
            var lookAt = new Vector3(0f, 0f, 0f);

            float sx = lungScale;
            // Breathing stretches the lungs unevenly: at full breath Y goes from 0.85 to 1.15 of
            // the base scale and Z from 0.88 to 1.13, while X stays at the base.
            float sy = lungScale * (0.85f + breathCycle * 0.3f);
            float sz = lungScale * (0.88f + breathCycle * 0.25f);
            var model = Matrix4x4.CreateScale(sx, sy, sz) *
                        Matrix4x4.CreateRotationY(t * 0.12f) *
                        Matrix4x4.CreateRotationX(0.15f);
            var view = Matrix4x4.CreateLookAt(camPos, lookAt, Vector3.UnitY);
            var proj = Matrix4x4.CreatePerspectiveFieldOfView(
                48f * MathF.PI / 180f, aspect, 0.5f, 50f);

            MatrixHelper.SetMatrix(gl, _meshProgram, "uModel", model);
            MatrixHelper.SetMatrix(gl, _meshProgram, "uView", view);
            MatrixHelper.SetMatrix(gl, _meshProgram, "uProjection", proj);
            _shaders.SetUniform(_meshProgram, "uLightDir", 0.3f, 0.8f, 0.5f);
            _shaders.SetUniform(_meshProgram, "uCameraPos", camPos.X, camPos.Y, camPos.Z);
            _shaders.SetUniform(_meshProgram, "uBass", sync.Bass);
            _shaders.SetUniform(_meshProgram, "uTime", sync.Time);
            _shaders.SetUniform(_meshProgram, "uDiscoBall", 0);
            _shaders.SetUniform(_meshProgram, "uMadCircles", 0);
            _shaders.SetUniform(_meshProgram, "uLiquidFloor", 0);
            _shaders.SetUniform(_meshProgram, "uRevealY", -999f);
            _shaders.SetUniform(_meshProgram, "uRevealMode", 0);
            _shaders.SetUniform(_meshProgram, "uParticleGlow", 0);
            // Every effect flag is set explicitly because the shared program keeps values from
            // earlier draws and scenes.
            _shaders.SetUniform(_meshProgram, "uParticleTint", 0f, 0f, 0f);

            // Before p 0.15 the lungs are not drawn at all.
            if (p > 0.15f)
            {
                // explodeAmount falls from 1.5 at p 0.15 to 0 at p 0.35; p 0.25 gives progress 0.5
                // and amount 0.75.
                float explodeProgress = Math.Clamp((p - 0.15f) / 0.2f, 0f, 1f);
                float explodeAmount = (1f - explodeProgress) * 1.5f;
                _shaders.SetUniform(_meshProgram, "uExplode", explodeAmount);

                // Above 0.08 (p below about 0.339) the lungs are drawn as blended, glowing,
                // untextured points; below it, as the normal textured mesh.
                if (explodeAmount > 0.08f)
                {
                    _shaders.SetUniform(_meshProgram, "uParticleGlow", 1);
                    _shaders.SetUniform(_meshProgram, "uParticleTint", 0.6f, 0.75f, 0.8f);
                    _shaders.SetUniform(_meshProgram, "uHasTexture", 0);
                    gl.Enable(EnableCap.Blend);
                    _lungsMesh.Draw(gl, positionsOnly: true);
                    gl.Disable(EnableCap.Blend);
                    _shaders.SetUniform(_meshProgram, "uParticleGlow", 0);
                    _shaders.SetUniform(_meshProgram, "uParticleTint", 0f, 0f, 0f);
                }
                else
                {
                    bool hasTex = _lungsTex != 0;
                    _shaders.SetUniform(_meshProgram, "uHasTexture", hasTex ? 1 : 0);
                    if (hasTex)
                    {
                        gl.ActiveTexture(TextureUnit.Texture3);
                        gl.BindTexture(TextureTarget.Texture2D, _lungsTex);
                        _shaders.SetUniform(_meshProgram, "uMeshTexture", 3);
                    }
                    _lungsMesh.Draw(gl);
                }

                _shaders.SetUniform(_meshProgram, "uExplode", 0f);
            }

            if (p > 0.3f && _airParticles != null)
            {
                _shaders.SetUniform(_meshProgram, "uParticleGlow", 1);
                _shaders.SetUniform(_meshProgram, "uParticleTint", 0.7f, 0.85f, 0.9f);
                _shaders.SetUniform(_meshProgram, "uHasTexture", 0);
                gl.Enable(EnableCap.Blend);

                for (int i = 0; i < 8; i++)
                {
                    // Seeds run from 0.13 to 2.72 across the eight bubbles; age is the fractional
                    // part of a seed-offset time, so each bubble loops.
                    float seed = i * 0.37f + 0.13f;
                    float age = (seed + t * (0.3f + seed * 0.15f)) % 1f;
                    float xOff = MathF.Sin(seed * 17f + t * 0.5f) * age * 0.2f;
                    // Each bubble rises from y 0.45 to 1.45 over its life, with sideways drift
                    // growing with age.
                    float yPos = 0.45f + age * 1.0f;
                    float zOff = MathF.Cos(seed * 13f + t * 0.4f) * age * 0.15f;
                    float pScale = 0.02f + seed * 0.015f;
                    float fade = 1f - age;

                    // Size grows with the seed but shrinks linearly to zero as age reaches 1, so a
                    // bubble vanishes at the top before it restarts at the bottom.
                    var pModel = Matrix4x4.CreateScale(pScale * fade) *
                                 Matrix4x4.CreateTranslation(xOff, yPos, zOff);
                    MatrixHelper.SetMatrix(gl, _meshProgram, "uModel", pModel);
                    _shaders.SetUniform(_meshProgram, "uExplode", 0.15f + seed * 0.1f);
                    _airParticles.Draw(gl, positionsOnly: true);
                }

                gl.Disable(EnableCap.Blend);
                _shaders.SetUniform(_meshProgram, "uParticleGlow", 0);
                _shaders.SetUniform(_meshProgram, "uParticleTint", 0f, 0f, 0f);
                _shaders.SetUniform(_meshProgram, "uExplode", 0f);
            }

            // Depth testing is switched off before the fullscreen overlays.
            gl.Disable(EnableCap.DepthTest);
        }

        // Smoke is blended over the frame until p 0.42, then the flag is cleared.
        if (p < 0.42f)
        {
            gl.UseProgram(_bgProgram);
            _shaders.SetGlobalUniforms(_bgProgram, sync, w, h);
            _shaders.SetUniform(_bgProgram, "uSmokeOverlay", 1);
            gl.Enable(EnableCap.Blend);
            gl.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
            _shaders.DrawFullscreenQuad();
            gl.Disable(EnableCap.Blend);
            _shaders.SetUniform(_bgProgram, "uSmokeOverlay", 0);
        }

        // Text starts at p 0.28 and is drawn after the smoke, so between 0.28 and 0.42 it sits on
        // top of it.
        if (p > 0.28f)
        {
            gl.UseProgram(_bgProgram);
            _shaders.SetGlobalUniforms(_bgProgram, sync, w, h);
            gl.ActiveTexture(TextureUnit.Texture0);
            gl.BindTexture(TextureTarget.Texture2D, _bebasFont);
            _shaders.SetUniform(_bgProgram, "uFontTexture", 0);

            gl.ActiveTexture(TextureUnit.Texture5);
            gl.BindTexture(TextureTarget.Texture2D, _overlayTextTex);
            // Overlay text data goes on texture unit 5, apart from the font on unit 0 and the mesh
            // texture on unit 3.
            _shaders.SetUniform(_bgProgram, "uTextData", 5);
            _shaders.SetUniform(_bgProgram, "uTextWidth", _overlayTextWidth);
            _shaders.SetUniform(_bgProgram, "uTextLines", _overlayTextLines);
            _shaders.SetUniform(_bgProgram, "uTextOnly", 1);
            _shaders.SetUniform(_bgProgram, "uSmokeOverlay", 0);

            gl.Enable(EnableCap.Blend);
            gl.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
            _shaders.DrawFullscreenQuad();
            gl.Disable(EnableCap.Blend);
            _shaders.SetUniform(_bgProgram, "uTextOnly", 0);
        }
    }

    /// <summary>
    /// Disposes the two meshes; null-conditional calls let Unload run even if Load stopped partway.
    /// </summary>
    public void Unload(GL gl)
    {
        _lungsMesh?.Dispose();
        _airParticles?.Dispose();
    }
}
