// Stand-in for Silk.NET.Input (not served by NuGet here): the keyboard of the GLFW window
// stand-in, with only the keys DemoEngine reads. Key values are GLFW's key codes.
using Silk.NET.Windowing;

namespace Silk.NET.Input;

public enum Key
{
    Space = 32,
    Number0 = 48, Number1, Number2, Number3, Number4, Number5, Number6, Number7, Number8, Number9,
    A = 65, B, C, D,
    F = 70,
    L = 76,
    Escape = 256,
    F11 = 300,
}

public interface IKeyboard
{
    event Action<IKeyboard, Key, int>? KeyDown;
}

public interface IInputContext : IDisposable
{
    IReadOnlyList<IKeyboard> Keyboards { get; }
}

public static class InputWindowExtensions
{
    public static IInputContext CreateInput(this IWindow window) => new GlfwInputContext((GlfwWindow)window);
}

internal sealed class GlfwInputContext : IInputContext, IKeyboard
{
    private readonly GlfwWindow _window;

    public event Action<IKeyboard, Key, int>? KeyDown;
    public IReadOnlyList<IKeyboard> Keyboards { get; }

    public GlfwInputContext(GlfwWindow window)
    {
        _window = window;
        Keyboards = new IKeyboard[] { this };
        _window.KeyPressed += OnKey;
    }

    private void OnKey(int key, int scancode)
    {
        // Keys DemoEngine does not name are not passed on.
        if (Enum.IsDefined(typeof(Key), key)) KeyDown?.Invoke(this, (Key)key, scancode);
    }

    public void Dispose() => _window.KeyPressed -= OnKey;
}
