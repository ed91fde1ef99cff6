/*
 * Compiles and caches OpenGL shader programs by name. Each stage is read from a ResourceLoader
 * under a "shaders/" prefix when a loader is given, and from files under the shaders folder
 * otherwise. LoadProgram and LoadEffect build a program once and store both its id and its source
 * paths, so TryReloadAll can later rebuild every program from the same paths. SetGlobalUniforms
 * binds a program and pushes the per-frame SyncData values into it. The draw methods render a
 * shared four-vertex quad that is created on first use, and Dispose deletes every cached program
 * and the quad's GL objects.
 */
using Silk.NET.OpenGL;

namespace PelvaLio.Engine;

public class ShaderManager : IDisposable
{
    private readonly GL _gl;
    private readonly string _shadersPath;
    /// <summary>
    /// Program ids by name. TryReloadAll deletes the old id for a name and stores the new one here.
    /// </summary>
    private readonly Dictionary<string, uint> _programs = new();
    /// <summary>
    /// Vertex and fragment paths (not the source text) for each program name, kept so TryReloadAll
    /// can read both stages again.
    /// </summary>
    private readonly Dictionary<string, (string vert, string frag)> _programSources = new();
    private ResourceLoader? _resources;
    /// <summary>
    /// Vertex array and buffer for the shared quad, created lazily by EnsureQuadVao.
    /// _quadInitialized guards both their creation and their deletion in Dispose.
    /// </summary>
    private uint _quadVao;
    private uint _quadVbo;
    private bool _quadInitialized;

    public ShaderManager(GL gl, string shadersPath, ResourceLoader? resources = null)
    {
        _gl = gl;
        _shadersPath = shadersPath;
        _resources = resources;
    }

    /// <summary>
    /// Loads and compiles a shader program from embedded resources or file paths.
    /// </summary>
    public uint LoadProgram(string name, string vertPath, string fragPath)
    {
        // A name that is already loaded returns its cached id even if different paths are passed
        // now; the new paths are not read.
        if (_programs.TryGetValue(name, out var existing))
            return existing;

        var vertSource = ReadShader(vertPath);
        var fragSource = ReadShader(fragPath);

        var program = CompileProgram(vertSource, fragSource, name);
        // Both maps are written only after a successful compile and link. A failing load therefore
        // leaves no entry, and a later call tries again.
        _programs[name] = program;
        _programSources[name] = (vertPath, fragPath);
        return program;
    }

    /// <summary>
    /// A resource hit wins over a file at the same relative path. With no loader, or when GetString
    /// returns null, the file under _shadersPath is read, and File.ReadAllText throws if it does
    /// not exist.
    /// </summary>
    private string ReadShader(string relativePath)
    {
        // Try embedded resource first
        if (_resources != null)
        {
            var embedded = _resources.GetString($"shaders/{relativePath}");
            if (embedded != null)
                return embedded;
        }
        // Fallback to file path
        return File.ReadAllText(Path.Combine(_shadersPath, relativePath));
    }

    /// <summary>
    /// Convenience: loads a program with the shared fullscreen quad vertex shader and a per-effect fragment.
    /// </summary>
    public uint LoadEffect(string name, string fragPath)
    {
        // Pairs the fragment path with common/fullscreen_quad.vert, so effects are cached by name
        // like any other program.
        return LoadProgram(name, "common/fullscreen_quad.vert", fragPath);
    }

    public uint GetProgram(string name)
    {
        if (_programs.TryGetValue(name, out var prog))
            return prog;
        throw new KeyNotFoundException($"Shader program '{name}' not found. Load it first.");
    }

    /// <summary>
    /// Sets uTime, uBeat, uBass, uSnare, uLead, uResolution, uSceneTime, uSceneProgress uniforms.
    /// </summary>
    public void SetGlobalUniforms(uint program, SyncData sync, float width, float height)
    {
        // glUniform calls act on the bound program, so binding here is what lets the SetUniform
        // calls below reach this program.
        _gl.UseProgram(program);
        SetUniform(program, "uTime", sync.Time);
        SetUniform(program, "uBeat", sync.BeatPhase);
        // uBeat and uBeatPhase both receive BeatPhase, so a shader may declare either name.
        SetUniform(program, "uBeatPhase", sync.BeatPhase);
        SetUniform(program, "uBass", sync.Bass);
        SetUniform(program, "uSnare", sync.Snare);
        SetUniform(program, "uLead", sync.Lead);
        SetUniform(program, "uResolution", width, height);
        SetUniform(program, "uSceneTime", sync.SceneLocalTime);
        SetUniform(program, "uSceneProgress", sync.SceneProgress);
        SetUniform(program, "uDeltaTime", sync.DeltaTime);
        // BeatNumber goes through the int overload (glUniform1i), which matches an int uniform in
        // the shader.
        SetUniform(program, "uBeatNumber", sync.BeatNumber);
    }

    /// <summary>
    /// Each overload looks up the location on every call and skips a -1 result. GL returns -1 for a
    /// name the program does not declare or that the linker removed as unused, so one
    /// SetGlobalUniforms call can serve shaders that use only some of these uniforms. The value
    /// goes to the currently bound program, not to the program argument, so callers must UseProgram
    /// first.
    /// </summary>
    public void SetUniform(uint program, string name, float value)
    {
        int loc = _gl.GetUniformLocation(program, name);
        if (loc >= 0) _gl.Uniform1(loc, value);
    }

    public void SetUniform(uint program, string name, int value)
    {
        int loc = _gl.GetUniformLocation(program, name);
        if (loc >= 0) _gl.Uniform1(loc, value);
    }

    public void SetUniform(uint program, string name, float x, float y)
    {
        int loc = _gl.GetUniformLocation(program, name);
        if (loc >= 0) _gl.Uniform2(loc, x, y);
    }

    public void SetUniform(uint program, string name, float x, float y, float z)
    {
        int loc = _gl.GetUniformLocation(program, name);
        if (loc >= 0) _gl.Uniform3(loc, x, y, z);
    }

    public void SetUniform(uint program, string name, float x, float y, float z, float w)
    {
        int loc = _gl.GetUniformLocation(program, name);
        if (loc >= 0) _gl.Uniform4(loc, x, y, z, w);
    }

    /// <summary>
    /// Render a fullscreen quad (2 triangles) with the given program bound.
    /// </summary>
    public void RenderFullscreenQuad(uint program)
    {
        // Creates the quad on the first call; later calls return at once.
        EnsureQuadVao();
        _gl.UseProgram(program);
        _gl.BindVertexArray(_quadVao);
        // Four vertices drawn as a triangle strip give two triangles, (-1,-1),(1,-1),(-1,1) and
        // (1,-1),(-1,1),(1,1), which together cover all of clip space.
        _gl.DrawArrays(PrimitiveType.TriangleStrip, 0, 4);
        // Unbinding leaves no VAO bound for the GL calls that follow.
        _gl.BindVertexArray(0);
    }

    /// <summary>
    /// Draw the fullscreen quad without binding a program (for composite passes).
    /// </summary>
    public void DrawFullscreenQuad()
    {
        // Same draw as RenderFullscreenQuad, but it uses whatever program the caller has already
        // bound.
        EnsureQuadVao();
        _gl.BindVertexArray(_quadVao);
        _gl.DrawArrays(PrimitiveType.TriangleStrip, 0, 4);
        _gl.BindVertexArray(0);
    }

    /// <summary>
    /// Attempts to recompile all loaded programs from their sources.
    /// Returns list of programs that were reloaded.
    /// </summary>
    public List<string> TryReloadAll()
    {
        var reloaded = new List<string>();
        // Each program is rebuilt on its own; one failure does not stop the others.
        foreach (var (name, (vert, frag)) in _programSources)
        {
            try
            {
                string vertSource = ReadShader(vert);
                string fragSource = ReadShader(frag);
                // The new program is built before the old one is deleted. On any exception, from
                // reading, compiling or linking, the old id stays in _programs and keeps
                // rendering.
                var newProgram = CompileProgram(vertSource, fragSource, name);
                _gl.DeleteProgram(_programs[name]);
                _programs[name] = newProgram;
                reloaded.Add(name);
            }
            catch
            {
                // Compilation failed — keep old program
            }
        }
        // Lists only the names whose id changed; ids for these names cached outside this class
        // have now been deleted.
        return reloaded;
    }

    /// <summary>
    /// Builds a linked program or throws with the GL info log. On every failure path it deletes the
    /// shader and program objects it created: CompileShader removes a failed stage, the catch
    /// removes the vertex stage, and the link branch removes all three.
    /// </summary>
    private uint CompileProgram(string vertSource, string fragSource, string name)
    {
        var vert = CompileShader(ShaderType.VertexShader, vertSource, name + ".vert");
        uint frag;
        try { frag = CompileShader(ShaderType.FragmentShader, fragSource, name + ".frag"); }
        catch { _gl.DeleteShader(vert); throw; }

        var program = _gl.CreateProgram();
        _gl.AttachShader(program, vert);
        _gl.AttachShader(program, frag);
        _gl.LinkProgram(program);

        _gl.GetProgram(program, ProgramPropertyARB.LinkStatus, out int status);
        if (status == 0)
        {
            var log = _gl.GetProgramInfoLog(program);
            _gl.DeleteProgram(program);
            _gl.DeleteShader(vert);
            _gl.DeleteShader(frag);
            throw new Exception($"Shader link error ({name}): {log}");
        }

        // After a successful link the program holds its own executable, so both stages are
        // detached and deleted right away.
        _gl.DetachShader(program, vert);
        _gl.DetachShader(program, frag);
        _gl.DeleteShader(vert);
        _gl.DeleteShader(frag);

        return program;
    }

    private uint CompileShader(ShaderType type, string source, string name)
    {
        var shader = _gl.CreateShader(type);
        _gl.ShaderSource(shader, source);
        _gl.CompileShader(shader);

        // A failed compile shows up only through CompileStatus and the info log, so the status is
        // turned into an exception carrying the stage name, such as name + ".frag".
        _gl.GetShader(shader, ShaderParameterName.CompileStatus, out int status);
        if (status == 0)
        {
            var log = _gl.GetShaderInfoLog(shader);
            _gl.DeleteShader(shader);
            throw new Exception($"Shader compile error ({name}): {log}");
        }
        return shader;
    }

    private unsafe void EnsureQuadVao()
    {
        // Guard that makes quad creation run once; Dispose checks the same flag.
        if (_quadInitialized)
            return;

        // Fullscreen quad vertices: position (x,y), uv (u,v)
        float[] quadVertices =
        {
            -1f, -1f, 0f, 0f,
             1f, -1f, 1f, 0f,
            -1f,  1f, 0f, 1f,
             1f,  1f, 1f, 1f,
        };

        _quadVao = _gl.GenVertexArray();
        _quadVbo = _gl.GenBuffer();

        _gl.BindVertexArray(_quadVao);
        _gl.BindBuffer(BufferTargetARB.ArrayBuffer, _quadVbo);

        // fixed pins the managed array so GL can copy from its address; 16 floats make 64 bytes.
        fixed (float* ptr = quadVertices)
        {
            _gl.BufferData(BufferTargetARB.ArrayBuffer,
                (nuint)(quadVertices.Length * sizeof(float)), ptr, BufferUsageARB.StaticDraw);
        }

        // a_position: location 0
        _gl.EnableVertexAttribArray(0);
        // The stride is 16 bytes (4 floats), and the position reads the first two floats at offset
        // 0.
        _gl.VertexAttribPointer(0, 2, VertexAttribPointerType.Float, false, 4 * sizeof(float), (void*)0);

        // a_uv: location 1
        _gl.EnableVertexAttribArray(1);
        // The uv starts 8 bytes in, after the two position floats.
        _gl.VertexAttribPointer(1, 2, VertexAttribPointerType.Float, false, 4 * sizeof(float), (void*)(2 * sizeof(float)));

        // Unbinding the VAO keeps later attribute setup elsewhere from changing this VAO.
        _gl.BindVertexArray(0);
        _quadInitialized = true;
    }

    public void Dispose()
    {
        // Only the current ids are deleted here; ids replaced by TryReloadAll were deleted at that
        // time.
        foreach (var prog in _programs.Values)
            _gl.DeleteProgram(prog);
        _programs.Clear();

        // The quad objects exist only if a draw ran, so they are deleted only in that case.
        if (_quadInitialized)
        {
            _gl.DeleteVertexArray(_quadVao);
            _gl.DeleteBuffer(_quadVbo);
        }
    }
}
