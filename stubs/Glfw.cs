// Stand-in support for Silk.NET.Windowing / Silk.NET.Input (not served by NuGet here): the few
// GLFW 3 calls the window and keyboard stand-ins need, bound to Debian's libglfw.so.3.
using System.Runtime.InteropServices;

namespace Silk.NET.Windowing;

internal static unsafe class Glfw
{
    private const string Lib = "libglfw.so.3";

    public const int ContextVersionMajor = 0x00022002, ContextVersionMinor = 0x00022003;
    public const int OpenGLForwardCompat = 0x00022006, OpenGLProfile = 0x00022008;
    public const int OpenGLCoreProfile = 0x00032001;
    public const int Press = 1;

    [StructLayout(LayoutKind.Sequential)]
    public struct VideoMode { public int Width, Height, RedBits, GreenBits, BlueBits, RefreshRate; }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void KeyCallback(nint window, int key, int scancode, int action, int mods);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ErrorCallback(int code, nint description);

    [DllImport(Lib, EntryPoint = "glfwInit")] public static extern int Init();
    [DllImport(Lib, EntryPoint = "glfwTerminate")] public static extern void Terminate();
    /// <summary>
    /// GLFW allows the error callback to be set before glfwInit, so errors from Init are reported
    /// too.
    /// </summary>
    [DllImport(Lib, EntryPoint = "glfwSetErrorCallback")] public static extern nint SetErrorCallback(ErrorCallback cb);
    [DllImport(Lib, EntryPoint = "glfwWindowHint")] public static extern void WindowHint(int hint, int value);
    [DllImport(Lib, EntryPoint = "glfwCreateWindow")]
    public static extern nint CreateWindow(int width, int height, [MarshalAs(UnmanagedType.LPUTF8Str)] string title, nint monitor, nint share);
    [DllImport(Lib, EntryPoint = "glfwDestroyWindow")] public static extern void DestroyWindow(nint window);
    [DllImport(Lib, EntryPoint = "glfwWindowShouldClose")] public static extern int WindowShouldClose(nint window);
    [DllImport(Lib, EntryPoint = "glfwSetWindowShouldClose")] public static extern void SetWindowShouldClose(nint window, int value);
    [DllImport(Lib, EntryPoint = "glfwMakeContextCurrent")] public static extern void MakeContextCurrent(nint window);
    [DllImport(Lib, EntryPoint = "glfwGetCurrentContext")] public static extern nint GetCurrentContext();
    [DllImport(Lib, EntryPoint = "glfwSwapInterval")] public static extern void SwapInterval(int interval);
    [DllImport(Lib, EntryPoint = "glfwSwapBuffers")] public static extern void SwapBuffers(nint window);
    [DllImport(Lib, EntryPoint = "glfwPollEvents")] public static extern void PollEvents();
    [DllImport(Lib, EntryPoint = "glfwGetTime")] public static extern double GetTime();
    [DllImport(Lib, EntryPoint = "glfwGetProcAddress")]
    public static extern nint GetProcAddress([MarshalAs(UnmanagedType.LPUTF8Str)] string name);
    [DllImport(Lib, EntryPoint = "glfwGetPrimaryMonitor")] public static extern nint GetPrimaryMonitor();
    [DllImport(Lib, EntryPoint = "glfwGetVideoMode")] public static extern VideoMode* GetVideoMode(nint monitor);
    [DllImport(Lib, EntryPoint = "glfwSetWindowMonitor")]
    public static extern void SetWindowMonitor(nint window, nint monitor, int x, int y, int width, int height, int refreshRate);
    [DllImport(Lib, EntryPoint = "glfwGetWindowSize")] public static extern void GetWindowSize(nint window, out int width, out int height);
    [DllImport(Lib, EntryPoint = "glfwSetKeyCallback")] public static extern nint SetKeyCallback(nint window, KeyCallback cb);
}
