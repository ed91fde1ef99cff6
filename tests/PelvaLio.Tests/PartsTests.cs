/*
 * Plays each of the fourteen parts of the real demo, and checks how the timeline is chained and
 * how text keys resolve. Part adds up the durations in assets/timeline.json to find a part's
 * window, and EachPartPlaysAndDraws launches the program inside that window. Other tests feed a
 * hand-written timeline, run past the last part, and scan the scene sources for literal text keys.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using PelvaLio.Engine;
using Xunit;

namespace PelvaLio.Tests;

[Collection("Program")]
public class PartsTests
{
    public static TheoryData<int> Parts => new(Enumerable.Range(0, 14));

    /// <summary>Each part's start and end, chained by duration as in assets/timeline.json.</summary>
    private static (string name, float start, float end) Part(int index)
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(DemoProcess.RepoRoot, "assets", "timeline.json")));
        float start = 0;
        var scenes = doc.RootElement.GetProperty("scenes").EnumerateArray().ToList();
        // Only earlier scenes' durations are summed, so each scene before index must carry a
        // duration; with durations 12.5 and 17.5, index 2 starts at 30.
        for (int i = 0; i < index; i++) start += scenes[i].GetProperty("duration").GetSingle();
        return (scenes[index].GetProperty("name").GetString()!, start, start + scenes[index].GetProperty("duration").GetSingle());
    }

    [Theory]
    [MemberData(nameof(Parts))]
    public void EachPartPlaysAndDraws(int index)
    {
        var (_, start, end) = Part(index);
        // Lands 40% into the part, e.g. 34 for a part spanning 30 to 40, with the capture half a
        // second later.
        var at = start + 0.4f * (end - start);
        var shot = Path.Combine(Directory.CreateTempSubdirectory("pelvalio-part").FullName, $"part{index:D2}.png");
        var output = DemoProcess.RunInRepo("--start", $"{at}", "--capture-at", $"{at + 0.5f}", "--screenshot", shot, "--720p", "--noaudio");

        Assert.Contains($"[Playing] Part {index:D2}:", output);
        Assert.DoesNotContain("[FATAL]", output);
        Assert.True(DemoProcess.DistinctColours(DemoProcess.ReadPng(shot)) > 8, "the screenshot is one flat colour");
    }

    [Fact]
    public void APartGivenByDurationFollowsThePartBeforeIt()
    {
        var baseDir = DemoProcess.TempBase(withAssets: true, """
            { "scenes": [
                { "name": "Part00Boot", "startTime": 0, "endTime": 42 },
                { "name": "NoSuchPart", "duration": 100 },
                { "name": "Part01C64Parade", "duration": 18 },
                { "name": "Part02DiskSwap", "duration": 5 } ] }
            """);
        // Starting at 59 and capturing at 60.5 crosses the 60 s boundary, so the run logs the part
        // before it and the one after, and nothing else.
        var output = DemoProcess.Run(baseDir, "1920x1080x24", "--start", "59", "--capture-at", "60.5",
            "--screenshot", Path.Combine(baseDir, "shot.png"), "--720p", "--noaudio");

        // Part 01 runs 42-60 (the unknown name takes no slot), so Part 02 follows at 60.
        var playing = output.Split('\n').Where(l => l.StartsWith("[Playing]")).ToArray();
        Assert.Equal(new[] { "[Playing] Part 01: C64 Parade", "[Playing] Part 02: Disk Swap" }, playing);
    }

    [Fact]
    public void PastTheLastPartTheDemoGoesOnWithNoScene()
    {
        var shot = Path.Combine(Directory.CreateTempSubdirectory("pelvalio-end").FullName, "end.png");
        // Starts past the end of the last part, where the scene logs as unknown and a screenshot
        // must still be written.
        var output = DemoProcess.RunInRepo("--start", "221.5", "--capture-at", "222.5", "--screenshot", shot, "--720p", "--noaudio");

        Assert.Contains("[Playing] unknown", output);
        Assert.DoesNotContain("[FATAL]", output);
        Assert.True(File.Exists(shot));
    }

    [Fact]
    public void EveryTextKeyThePartsReadHoldsText()
    {
        var text = new TextDataManager(null!, Path.Combine(DemoProcess.RepoRoot, "assets", "text.json"));
        var sources = Directory.GetFiles(Path.Combine(DemoProcess.RepoRoot, "src", "Scenes"), "*.cs").Select(File.ReadAllText);
        // Collects the literal first argument of each text call in the scene sources; multi-line
        // keys get ".0" so their first line is looked up, and the count check below guards against
        // the pattern matching nothing.
        var keys = sources.SelectMany(s => Regex.Matches(s, @"(GetText|GetTextTexture|GetMultiLineTexture)\(""([^""]+)""")
            .Select(m => m.Groups[1].Value == "GetMultiLineTexture" ? m.Groups[2].Value + ".0" : m.Groups[2].Value)).ToList();

        Assert.True(keys.Count > 30);
        Assert.All(keys.Append("credits.lines.0.label").Append("credits.lines.0.value"),
            key => Assert.False(string.IsNullOrWhiteSpace(text.GetText(key)), key));
    }
}
