using System.Diagnostics;
using StbImageSharp;
using Xunit;

namespace PelvaLio.Tests;

/// <summary>Program runs share the machine's two cores, so they go one at a time.</summary>
[CollectionDefinition("Program", DisableParallelization = true)]
public class ProgramCollection { }

/// <summary>
/// The built demo started as a user starts it, under an Xvfb server of its own, with the
/// console output collected line by line.
/// </summary>
public sealed class DemoProcess : IDisposable
{
    public static readonly string RepoRoot = FindRepoRoot();
    public static readonly string ProgramDir = Path.Combine(RepoRoot, "src", "bin",
        AppContext.BaseDirectory.Contains("/Release/") ? "Release" : "Debug", "net10.0");

    private readonly Process _xvfb;
    private readonly List<string> _output = new();
    private Process? _demo;

    public string Display { get; }
    public string Output { get { lock (_output) return string.Join("\n", _output); } }
    public int ExitCode => _demo!.ExitCode;

    public DemoProcess(string screen = "1920x1080x24")
    {
        // -displayfd prints the display number once the server takes connections.
        _xvfb = Process.Start(new ProcessStartInfo("Xvfb", $"-displayfd 1 -screen 0 {screen} -nolisten tcp")
            { RedirectStandardOutput = true, RedirectStandardError = true })!;
        Display = ":" + (_xvfb.StandardOutput.ReadLine()
            ?? throw new InvalidOperationException("Xvfb did not start: " + _xvfb.StandardError.ReadToEnd())).Trim();
    }

    /// <summary>Starts the program that lives in programDir (its base folder is found from there).</summary>
    public DemoProcess Start(string programDir, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Combine(programDir, "PelvaLio.dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["DISPLAY"] = Display;
        psi.Environment["MESA_GL_VERSION_OVERRIDE"] = "4.6";
        _demo = Process.Start(psi)!;
        _demo.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_output) _output.Add(e.Data); };
        _demo.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_output) _output.Add(e.Data); };
        _demo.BeginOutputReadLine();
        _demo.BeginErrorReadLine();
        return this;
    }

    /// <summary>Runs the program to its end and returns what it printed.</summary>
    public static string Run(string programDir, string screen, params string[] args)
    {
        using var demo = new DemoProcess(screen).Start(programDir, args);
        Assert.True(demo.WaitForExit(180_000), "the program did not end by itself:\n" + demo.Output);
        return demo.Output;
    }

    public static string RunInRepo(params string[] args) => Run(ProgramDir, "1920x1080x24", args);

    public bool WaitForExit(int timeoutMs)
    {
        if (!_demo!.WaitForExit(timeoutMs)) return false;
        _demo.WaitForExit();
        return true;
    }

    public void WaitForLine(string text, int timeoutMs = 60_000)
    {
        var clock = Stopwatch.StartNew();
        while (!Output.Contains(text))
        {
            Assert.True(clock.ElapsedMilliseconds < timeoutMs, $"no '{text}' in:\n{Output}");
            Assert.False(_demo!.HasExited, $"the program ended before '{text}':\n{Output}");
            Thread.Sleep(100);
        }
    }

    /// <summary>Runs an X client (xdotool, xwd) on this display and returns its output bytes.</summary>
    public byte[] X(string tool, params string[] args)
    {
        var psi = new ProcessStartInfo(tool) { RedirectStandardOutput = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["DISPLAY"] = Display;
        using var p = Process.Start(psi)!;
        using var ms = new MemoryStream();
        p.StandardOutput.BaseStream.CopyTo(ms);
        p.WaitForExit();
        return ms.ToArray();
    }

    /// <summary>
    /// A base folder of its own: a copy of the program with assets/ beside it, holding the
    /// repository's assets (timeline.json left out or replaced) and its shaders.
    /// </summary>
    public static string TempBase(bool withAssets, string? timelineJson = null)
    {
        var dir = Directory.CreateTempSubdirectory("pelvalio").FullName;
        foreach (var file in Directory.GetFiles(ProgramDir))
            File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
        var assets = Directory.CreateDirectory(Path.Combine(dir, "assets")).FullName;
        Directory.CreateSymbolicLink(Path.Combine(dir, "shaders"), Path.Combine(RepoRoot, "demo", "shaders"));
        if (withAssets)
        {
            foreach (var entry in Directory.GetFileSystemEntries(Path.Combine(RepoRoot, "assets")))
                if (Path.GetFileName(entry) != "timeline.json")
                    File.CreateSymbolicLink(Path.Combine(assets, Path.GetFileName(entry)), entry);
        }
        if (timelineJson != null) File.WriteAllText(Path.Combine(assets, "timeline.json"), timelineJson);
        return dir;
    }

    public static ImageResult ReadPng(string path)
    {
        using var stream = File.OpenRead(path);
        return ImageResult.FromStream(stream, ColorComponents.RedGreenBlueAlpha);
    }

    public static int DistinctColours(ImageResult image)
    {
        var colours = new HashSet<int>();
        for (int i = 0; i < image.Data.Length; i += 4)
            colours.Add(image.Data[i] << 16 | image.Data[i + 1] << 8 | image.Data[i + 2]);
        return colours.Count;
    }

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "src", "PelvaLio.csproj"))) dir = dir.Parent!;
        return dir.FullName;
    }

    public void Dispose()
    {
        if (_demo is { HasExited: false }) _demo.Kill(true);
        _demo?.Dispose();
        _xvfb.Kill();
        _xvfb.WaitForExit();
        _xvfb.Dispose();
    }
}
