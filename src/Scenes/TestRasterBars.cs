/*
 * Shows the raster bars effect on its own. Load compiles it from a single fragment shader through
 * LoadEffect, and Render sets the global uniforms and hands the program to RenderFullscreenQuad.
 */
using Silk.NET.OpenGL;

using PelvaLio.Engine;



namespace PelvaLio.Scenes;



/// <summary>

/// Test scene: Raster Bars Effect

/// </summary>

public class TestRasterBars : IScene

{

    public string Name => "Test: Raster Bars";



    private uint _program;

    private ShaderManager _shaders = null!;



    public void Load(GL gl, ShaderManager shaders, AssetManager assets)

    {

        _shaders = shaders;

        _program = shaders.LoadEffect("raster_bars", "effects/raster_bars.frag");

    }



    public void Update(SyncData sync)

    {

    }



    public void Render(GL gl, SyncData sync)

    {

        // No UseProgram call is made here; the program handle is passed to RenderFullscreenQuad
        // instead.
        _shaders.SetGlobalUniforms(_program, sync, sync.ScreenWidth, sync.ScreenHeight);

        _shaders.RenderFullscreenQuad(_program);

    }



    public void Unload(GL gl)

    {

    }

}
