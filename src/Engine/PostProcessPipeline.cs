/*
 * Draws an off-screen scene texture into a target framebuffer as one fullscreen quad, using either
 * a CRT shader or a plain passthrough shader. Load must run before Apply. When the CRT effect
 * fails to load, its program id is set to the passthrough id, and Apply compares the two ids to
 * pick the branch.
 */
using System.Numerics;
using Silk.NET.OpenGL;
using PelvaLio.Sync;

namespace PelvaLio.Engine;

/// <summary>
/// Post-process pipeline - applies CRT effect to scene.
/// </summary>
public class PostProcessPipeline : IDisposable
{
    private readonly GL _gl;
    private readonly ShaderManager _shaders;

    private uint _crtProgram;
    private uint _passthroughProgram;

    public bool CrtEnabled { get; set; } = true;
    public float CrtScanlineIntensity { get; set; } = 0.3f;
    public float CrtCurvature { get; set; } = 0.02f;
    public float CrtBloomAmount { get; set; } = 0.15f;

    public PostProcessPipeline(GL gl, ShaderManager shaders)
    {
        _gl = gl;
        _shaders = shaders;
    }

    public void Load()
    {
        // Passthrough always available
        _passthroughProgram = _shaders.LoadEffect("passthrough", "common/passthrough.frag");

        // The passthrough program is loaded outside this try, so a failure there propagates, while
        // a CRT failure falls back to the passthrough program.
        try
        {
            _crtProgram = _shaders.LoadEffect("crt", "common/crt.frag");
        }
        catch
        {
            _crtProgram = _passthroughProgram;
        }
    }

    /// <summary>
    /// A targetFbo of 0 draws to the default framebuffer. The screen size must be the size of that
    /// target for the viewport to cover it.
    /// </summary>
    public void Apply(RenderTarget sceneTarget, SyncData sync,
        float transitionFactor, uint screenWidth = 1920, uint screenHeight = 1080,
        uint targetFbo = 0)
    {
        _gl.BindFramebuffer(FramebufferTarget.Framebuffer, targetFbo);
        _gl.Viewport(0, 0, screenWidth, screenHeight);
        _gl.Clear(ClearBufferMask.ColorBufferBit);

        // Unit 0 matches the value 0 that both branches give the uTexture sampler.
        sceneTarget.BindTexture(0);

        uint prog;
        if (CrtEnabled && _crtProgram != _passthroughProgram)
        {
            prog = _crtProgram;
            _gl.UseProgram(prog);
            _shaders.SetUniform(prog, "uTexture", 0);
            _shaders.SetUniform(prog, "uScanlineIntensity", CrtScanlineIntensity);
            _shaders.SetUniform(prog, "uCurvature", CrtCurvature);
            _shaders.SetUniform(prog, "uBloomAmount", CrtBloomAmount);
            _shaders.SetUniform(prog, "uTransitionFactor", transitionFactor);
            // Only this branch sends the three CRT settings and the sync-driven global uniforms.
            // Passthrough gets just the texture and the transition factor.
            _shaders.SetGlobalUniforms(prog, sync, screenWidth, screenHeight);
        }
        else
        {
            prog = _passthroughProgram;
            _gl.UseProgram(prog);
            _shaders.SetUniform(prog, "uTexture", 0);
            _shaders.SetUniform(prog, "uTransitionFactor", transitionFactor);
        }

        _shaders.RenderFullscreenQuad(prog);
    }

    /// <summary>
    /// Nothing is deleted here, since program ids are left with ShaderManager.
    /// </summary>
    public void Dispose()
    {
        // Shader programs managed by ShaderManager
    }
}
