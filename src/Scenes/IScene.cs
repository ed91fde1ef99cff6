/*
 * Lifecycle every timeline scene implements: load, per-frame update and render, then unload.
 */
using Silk.NET.OpenGL;
using PelvaLio.Engine;

namespace PelvaLio.Scenes;

public interface IScene
{
    string Name { get; }
    void Load(GL gl, ShaderManager shaders, AssetManager assets);
    void Update(SyncData sync);
    void Render(GL gl, SyncData sync);
    void Unload(GL gl);
}
