using System.Text.Json;

namespace PelvaLio.Engine;

/// <summary>
/// Reads assets/timeline.json. A missing file leaves an empty timeline, which DemoEngine plays
/// as its test scene.
/// </summary>
public class DemoConfig
{
    private readonly string _assetBase;
    private readonly ResourceLoader _resources;

    public TimelineConfig Timeline { get; private set; } = new();

    public DemoConfig(string assetBase, ResourceLoader resources)
    {
        _assetBase = assetBase;
        _resources = resources;
    }

    public void Load()
    {
        // ResourceLoader looks on disk first, then in the embedded resources.
        var json = _resources.GetString("assets/timeline.json");
        if (json == null)
        {
            Console.WriteLine($"[Config] timeline.json not found in {_assetBase}");
            return;
        }
        Timeline = JsonSerializer.Deserialize<TimelineConfig>(json,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new TimelineConfig();
        Console.WriteLine($"[Config] Loaded timeline.json: {Timeline.Scenes?.Count ?? 0} scenes at {Timeline.Bpm} BPM");
    }
}

public class TimelineConfig
{
    public float Bpm { get; set; }
    public string? MusicFile { get; set; }
    public string? OrchestralFile { get; set; }
    public ChannelMappingConfig? ChannelMapping { get; set; }
    public List<SceneConfig>? Scenes { get; set; }
}

/// <summary>Channel indexes of the music file that feed each sync value.</summary>
public class ChannelMappingConfig
{
    public int[]? Bass { get; set; }
    public int[]? Snare { get; set; }
    public int[]? Lead { get; set; }
}

public class SceneConfig
{
    public string? Name { get; set; }
    public float StartTime { get; set; }
    public float EndTime { get; set; }
    public float Duration { get; set; }
    public string? Transition { get; set; }
    public string? TransitionIn { get; set; }
    public string? TransitionOut { get; set; }
    public float TransitionInDuration { get; set; }
    public float TransitionOutDuration { get; set; }
    /// <summary>c64, amiga or modern.</summary>
    public string? AudioMode { get; set; }
    /// <summary>"orchestral" picks the second track; absent plays the main one.</summary>
    public string? Music { get; set; }
}
