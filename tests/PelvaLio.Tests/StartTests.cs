/*
 * Launches the program with no assets to check that the raster-bar test scene plays and draws at
 * 720p, and tests DemoConfig loading of timeline.json from a temporary assets folder. The config
 * helper writes the JSON only when given, builds a DemoConfig over the folder, and calls Load
 * before any test reads Timeline.
 */
using PelvaLio.Engine;
using Xunit;

namespace PelvaLio.Tests;

[Collection("Program")]
public class StartTests
{
    [Fact]
    public void WithoutATimelineThePostPassShowsTheRasterBarsAndTheProgramEnds()
    {
        // Without assets there is no timeline, so the run shows the test scene named Raster Bars.
        var baseDir = DemoProcess.TempBase(withAssets: false);
        var output = DemoProcess.Run(baseDir, "1920x1080x24",
            "--screenshot", Path.Combine(baseDir, "shot.png"), "--capture-at", "2", "--720p", "--noaudio");

        Assert.Contains("[DemoEngine] OpenGL", output);
        Assert.Contains("[DemoEngine] GPU:", output);
        // --720p sets the 1280x720 size seen in both the log line and the screenshot.
        Assert.Contains("[DemoEngine] Resolution: 1280x720", output);
        Assert.Contains("[Playing] Test: Raster Bars", output);
        var shot = DemoProcess.ReadPng(Path.Combine(baseDir, "shot.png"));
        Assert.Equal((1280, 720), (shot.Width, shot.Height));
        Assert.True(DemoProcess.DistinctColours(shot) > 8, "the screenshot is one flat colour");
    }
}

public class DemoConfigTests
{
    private static DemoConfig Load(string? timelineJson)
    {
        var dir = Directory.CreateTempSubdirectory("pelvalio-config").FullName;
        var assets = Directory.CreateDirectory(Path.Combine(dir, "assets")).FullName;
        if (timelineJson != null) File.WriteAllText(Path.Combine(assets, "timeline.json"), timelineJson);
        var config = new DemoConfig(assets, new ResourceLoader(dir));
        config.Load();
        return config;
    }

    [Fact]
    public void AMissingTimelineGivesNoScenes()
    {
        var config = Load(null);
        // Either an unset list or an empty one counts as no scenes.
        Assert.True(config.Timeline.Scenes is null or { Count: 0 });
    }

    [Fact]
    public void NamesDurationsAndTransitionsComeThroughWhateverTheirCase()
    {
        // Keys come in mixed case, such as BPM, ChannelMapping, Name and StartTime, and one scene
        // is given by duration while the other uses start and end times, so both forms must come
        // through.
        var config = Load("""
            { "BPM": 140, "musicFile": "music/a.wav", "ChannelMapping": { "bass": [1] },
              "scenes": [
                { "name": "Part00Boot", "duration": 12.5, "transitionOut": "fade", "transitionOutDuration": 2 },
                { "Name": "Part01C64Parade", "StartTime": 12.5, "EndTime": 30, "Transition": "glitch",
                  "audioMode": "c64", "music": "orchestral" } ] }
            """);

        var t = config.Timeline;
        Assert.Equal(140, t.Bpm);
        Assert.Equal("music/a.wav", t.MusicFile);
        Assert.Equal(new[] { 1 }, t.ChannelMapping!.Bass);
        var scenes = t.Scenes!;
        Assert.Equal(new[] { "Part00Boot", "Part01C64Parade" }, scenes.Select(s => s.Name));
        Assert.Equal((12.5f, "fade", 2f), (scenes[0].Duration, scenes[0].TransitionOut, scenes[0].TransitionOutDuration));
        Assert.Equal((12.5f, 30f, "glitch"), (scenes[1].StartTime, scenes[1].EndTime, scenes[1].Transition));
        Assert.Equal(("c64", "orchestral"), (scenes[1].AudioMode, scenes[1].Music));
    }
}
