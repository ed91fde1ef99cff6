/*
 * Runs the built program under its own Xvfb display. Keys are sent with xdotool, the screen is
 * grabbed with xwd to compare frames, and window geometry is read back. The printed [Playing] and
 * [Screenshot] lines and the screenshot sizes are then checked against the flags given.
 */
using System.Text;
using Xunit;

namespace PelvaLio.Tests;

[Collection("Program")]
public class ControlsTests
{
    [Fact]
    public void KeysLoopJumpPauseToggleFullscreenAndQuit()
    {
        // Starting at 14 s leaves about 2 s of Part 00, so the 4 s wait below would reach Part 01
        // unless L holds it.
        using var demo = new DemoProcess().Start(DemoProcess.ProgramDir, "--start", "14", "--720p", "--noaudio");
        demo.WaitForLine("[Playing] Part 00");

        // L holds Part 00 past its end at 16 s; L again lets the timeline go on.
        demo.X("xdotool", "key", "l");
        Thread.Sleep(4000);
        Assert.DoesNotContain("[Playing] Part 01", demo.Output);
        demo.X("xdotool", "key", "l");

        demo.X("xdotool", "key", "5");
        demo.WaitForLine("[Playing] Part 05: Bodyverse");
        demo.X("xdotool", "key", "c");
        demo.WaitForLine("[Playing] Part 12");

        demo.X("xdotool", "key", "space");
        Thread.Sleep(500);
        // Two root-window grabs a second apart must be byte-identical while paused, and must
        // differ a second after unpausing.
        var paused = demo.X("xwd", "-root", "-silent");
        Thread.Sleep(1000);
        Assert.Equal(paused, demo.X("xwd", "-root", "-silent"));
        demo.X("xdotool", "key", "space");
        Thread.Sleep(1000);
        Assert.NotEqual(paused, demo.X("xwd", "-root", "-silent"));

        // Both f and F11 toggle: the first press fills the 1920x1080 Xvfb screen, and the second
        // returns to the 1280x720 set by --720p.
        demo.X("xdotool", "key", "f");
        Thread.Sleep(1000);
        Assert.Contains("Geometry: 1920x1080", Geometry(demo));
        demo.X("xdotool", "key", "F11");
        Thread.Sleep(1000);
        Assert.Contains("Geometry: 1280x720", Geometry(demo));

        demo.X("xdotool", "key", "Escape");
        Assert.True(demo.WaitForExit(30_000), "Esc did not end the program");
        Assert.Equal(0, demo.ExitCode);
    }

    /// <summary>
    /// Finds the program's window by its title, which contains TG2026.
    /// </summary>
    private static string Geometry(DemoProcess demo) =>
        Encoding.UTF8.GetString(demo.X("xdotool", "search", "--name", "TG2026", "getwindowgeometry"));

    [Fact]
    public void StartAndCaptureAtPickWhatIsPlayedAndWhenTheShotIsTaken()
    {
        var shot = Path.Combine(Directory.CreateTempSubdirectory("pelvalio-flags").FullName, "shot.png");
        var output = DemoProcess.RunInRepo("--start", "30", "--capture-at", "33", "--screenshot", shot, "--720p", "--noaudio");

        // Part 01 runs 16-32, so 30 s starts in it and a shot at 33 s comes after Part 02 starts.
        var playing = output.Split('\n').Where(l => l.StartsWith("[Playing]") || l.StartsWith("[Screenshot]")).ToArray();
        Assert.Equal(3, playing.Length);
        Assert.StartsWith("[Playing] Part 01", playing[0]);
        Assert.StartsWith("[Playing] Part 02", playing[1]);
        Assert.StartsWith("[Screenshot]", playing[2]);
    }

    [Theory]
    [InlineData("--720p", 1280, 720)]
    [InlineData("--noaudio", 1920, 1080)]
    [InlineData("--4k", 3840, 2160)]
    public void TheResolutionFlagSetsTheScreenshotSizeAndABareScreenshotLandsInTheBaseFolder(string flag, int width, int height)
    {
        var baseDir = DemoProcess.TempBase(withAssets: false);
        // The 3840x2160 screen lets a 4K window fit. The --noaudio row has no resolution flag, so
        // 1920x1080 is what is expected without one. --screenshot with no path writes
        // screenshot.png into the base folder.
        DemoProcess.Run(baseDir, "3840x2160x24", flag, "--capture-at", "0.5", "--screenshot");

        var shot = DemoProcess.ReadPng(Path.Combine(baseDir, "screenshot.png"));
        Assert.Equal((width, height), (shot.Width, shot.Height));
    }
}
