// Stand-in for Silk.NET.Windowing (not served by NuGet here): one GLFW window with an OpenGL
// context, holding only the members DemoEngine uses. The GL context is handed to
// Silk.NET.OpenGL's GL.CreateOpenGL unchanged through IGLContextSource.
using System.Runtime.InteropServices;
using Silk.NET.Core.Contexts;
using Silk.NET.Maths;

namespace Silk.NET.Windowing;

/// <summary>
/// Only Normal and Fullscreen exist in this stub; Silk.NET's WindowState also has Minimized and
/// Maximized.
/// </summary>
public enum WindowState { Normal, Fullscreen }
public enum ContextAPI { OpenGL }
public enum ContextProfile { Core }
public enum ContextFlags { Default }

public readonly record struct APIVersion(int MajorVersion, int MinorVersion);

public readonly record struct GraphicsAPI(ContextAPI API, ContextProfile Profile, ContextFlags Flags, APIVersion Version);

public struct WindowOptions
{
    public string Title { get; set; }
    public Vector2D<int> Size { get; set; }
    public WindowState WindowState { get; set; }
    public bool VSync { get; set; }
    public GraphicsAPI API { get; set; }

    public static WindowOptions Default => new()
    {
        Title = "Silk.NET Window",
        Size = new Vector2D<int>(1280, 720),
        WindowState = WindowState.Normal,
        VSync = true,
        API = new GraphicsAPI(ContextAPI.OpenGL, ContextProfile.Core, ContextFlags.Default, new APIVersion(3, 3))
    };
}

public interface IWindow : IGLContextSource, IDisposable
{
    event Action? Load;
    event Action<double>? Update;
    event Action<double>? Render;
    event Action? Closing;
    double Time { get; }
    Vector2D<int> Size { get; }
    WindowState WindowState { get; set; }
    void Run();
    void Close();
}

public static class Window
{
    public static IWindow Create(WindowOptions options) => new GlfwWindow(options);
}

internal sealed class GlfwWindow : IWindow, IGLContext
{
    private readonly WindowOptions _options;
    private nint _handle;
    private WindowState _state;
    // Held in fields so the GC never collects a delegate GLFW still calls.
    private Glfw.KeyCallback? _keyCallback;
    private static readonly Glfw.ErrorCallback ErrorCallback =
        (code, desc) => Console.WriteLine($"[GLFW] Error {code}: {Marshal.PtrToStringUTF8(desc)}");

    public event Action? Load;
    public event Action<double>? Update;
    public event Action<double>? Render;
    public event Action? Closing;
    /// <summary>Raw GLFW key presses, for the Silk.NET.Input stand-in.</summary>
    internal event Action<int, int>? KeyPressed;

    public GlfwWindow(WindowOptions options)
    {
        _options = options;
        _state = options.WindowState;
    }

    public IGLContext? GLContext => _handle != 0 ? this : null;
    public double Time => _handle != 0 ? Glfw.GetTime() : 0;

    public Vector2D<int> Size
    {
        get
        {
            if (_handle == 0) return _options.Size;
            Glfw.GetWindowSize(_handle, out int w, out int h);
            return new Vector2D<int>(w, h);
        }
    }

    public WindowState WindowState
    {
        get => _state;
        set
        {
            _state = value;
            if (_handle != 0) ApplyState();
        }
    }

    public unsafe void Run()
    {
        Glfw.SetErrorCallback(ErrorCallback);
        if (Glfw.Init() == 0) throw new Exception("GLFW could not be initialised");
        Glfw.WindowHint(Glfw.ContextVersionMajor, _options.API.Version.MajorVersion);
        Glfw.WindowHint(Glfw.ContextVersionMinor, _options.API.Version.MinorVersion);
        // This stub always asks for a forward-compatible core profile, whatever the options' API
        // profile and flags say; Silk.NET takes these hints from the options.
        Glfw.WindowHint(Glfw.OpenGLProfile, Glfw.OpenGLCoreProfile);
        Glfw.WindowHint(Glfw.OpenGLForwardCompat, 1);

        nint monitor = _state == WindowState.Fullscreen ? Glfw.GetPrimaryMonitor() : 0;
        int width = _options.Size.X, height = _options.Size.Y;
        if (monitor != 0)
        {
            var mode = Glfw.GetVideoMode(monitor);
            width = mode->Width;
            height = mode->Height;
        }
        _handle = Glfw.CreateWindow(width, height, _options.Title, monitor, 0);
        if (_handle == 0) throw new Exception("GLFW could not create the window or its OpenGL context");
        _keyCallback = (_, key, scancode, action, _) =>
        {
            if (action == Glfw.Press) KeyPressed?.Invoke(key, scancode);
        };
        Glfw.SetKeyCallback(_handle, _keyCallback);
        Glfw.MakeContextCurrent(_handle);
        Glfw.SwapInterval(_options.VSync ? 1 : 0);

        Load?.Invoke();
        double last = Glfw.GetTime();
        while (Glfw.WindowShouldClose(_handle) == 0)
        {
            Glfw.PollEvents();
            double now = Glfw.GetTime();
            double dt = now - last;
            last = now;
            Update?.Invoke(dt);
            Render?.Invoke(dt);
            if (Glfw.WindowShouldClose(_handle) == 0) Glfw.SwapBuffers(_handle);
        }
        Closing?.Invoke();
    }

    public void Close()
    {
        if (_handle != 0) Glfw.SetWindowShouldClose(_handle, 1);
    }

    private unsafe void ApplyState()
    {
        if (_state == WindowState.Fullscreen)
        {
            nint monitor = Glfw.GetPrimaryMonitor();
            var mode = Glfw.GetVideoMode(monitor);
            Glfw.SetWindowMonitor(_handle, monitor, 0, 0, mode->Width, mode->Height, mode->RefreshRate);
        }
        else
        {
            Glfw.SetWindowMonitor(_handle, 0, 0, 0, _options.Size.X, _options.Size.Y, 0);
        }
    }

    public void Dispose()
    {
        if (_handle == 0) return;
        Glfw.DestroyWindow(_handle);
        _handle = 0;
        Glfw.Terminate();
    }

    // IGLContext: the window's own context.
    nint IGLContext.Handle => _handle;
    IGLContextSource? IGLContext.Source => this;
    bool IGLContext.IsCurrent => _handle != 0 && Glfw.GetCurrentContext() == _handle;
    void IGLContext.SwapInterval(int interval) => Glfw.SwapInterval(interval);
    void IGLContext.SwapBuffers() => Glfw.SwapBuffers(_handle);
    void IGLContext.MakeCurrent() => Glfw.MakeContextCurrent(_handle);
    void IGLContext.Clear() => Glfw.MakeContextCurrent(0);

    public nint GetProcAddress(string proc, int? slot = null)
    {
        var addr = Glfw.GetProcAddress(proc);
        if (addr == 0) throw new EntryPointNotFoundException(proc);
        return addr;
    }

    public bool TryGetProcAddress(string proc, out nint addr, int? slot = null)
    {
        addr = Glfw.GetProcAddress(proc);
        return addr != 0;
    }
}
