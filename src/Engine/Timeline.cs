/*
 * Keeps scene entries sorted by start time. Each frame it picks the entry whose [start, end) range
 * contains the playback position, writes scene-local time and progress into SyncData, then updates
 * that scene. It also loads and unloads all scenes together, computes a fade factor from the
 * current entry's transition durations, and seeks the audio to an entry's start.
 */
using Silk.NET.OpenGL;
using PelvaLio.Scenes;

namespace PelvaLio.Engine;

public class Timeline
{
    private readonly List<SceneEntry> _entries = new();
    /// <summary>
    /// A value of -1 means no entry covers the position; only Update changes it.
    /// </summary>
    private int _currentIndex = -1;
    private IScene? _currentScene;

    /// <summary>
    /// Times are seconds on the playback clock, and EndTime is exclusive.
    /// </summary>
    public record SceneEntry(
        IScene Scene,
        double StartTime,
        double EndTime,
        TransitionType TransitionIn = TransitionType.Cut,
        float TransitionInDuration = 0f,
        TransitionType TransitionOut = TransitionType.Cut,
        float TransitionOutDuration = 0f);

    public enum TransitionType
    {
        Cut = 0,
        FadeToBlack = 1,
        Glitch = 2,
        PixelateZoom = 3,
        CopperWipe = 4,
    }

    public IScene? CurrentScene => _currentScene;
    public int CurrentIndex => _currentIndex;
    public int SceneCount => _entries.Count;

    public void AddScene(SceneEntry entry)
    {
        _entries.Add(entry);
        // The list is re-sorted on every add so indices follow start time, and Update, GetEntry
        // and JumpToScene rely on that order. List.Sort is unstable, so entries with equal start
        // times may swap places.
        _entries.Sort((a, b) => a.StartTime.CompareTo(b.StartTime));
    }

    public void LoadAll(GL gl, ShaderManager shaders, AssetManager assets)
    {
        foreach (var entry in _entries)
            entry.Scene.Load(gl, shaders, assets);
    }

    public void UnloadAll(GL gl)
    {
        foreach (var entry in _entries)
            entry.Scene.Unload(gl);
    }

    public IScene? Update(ref SyncData sync)
    {
        double t = sync.PositionSeconds;
        int newIndex = -1;

        // Linear scan in start order. Where ranges overlap, the earliest-starting match wins, and
        // a position in a gap or past the last end gives -1.
        for (int i = 0; i < _entries.Count; i++)
        {
            if (t >= _entries[i].StartTime && t < _entries[i].EndTime)
            {
                newIndex = i;
                break;
            }
        }

        // Handle scene changes
        if (newIndex != _currentIndex)
        {
            _currentIndex = newIndex;
            _currentScene = newIndex >= 0 ? _entries[newIndex].Scene : null;
        }

        if (_currentIndex >= 0 && _currentScene != null)
        {
            var entry = _entries[_currentIndex];
            // Example: for an entry spanning 10 to 20 s at t = 15, SceneLocalTime is 5 and
            // SceneProgress is 0.5.
            sync.SceneLocalTime = (float)(t - entry.StartTime);
            double sceneDuration = entry.EndTime - entry.StartTime;
            sync.SceneProgress = sceneDuration > 0 ? (float)((t - entry.StartTime) / sceneDuration) : 0f;
            // The scene gets a copy of sync with the scene fields already set; the caller sees the
            // same fields through ref.
            _currentScene.Update(sync);
        }

        return _currentScene;
    }

    /// <summary>
    /// Uses the entry chosen by the last Update, so call it after Update in the same frame. The
    /// factor is 1 mid-scene, rises from 0 over TransitionInDuration after the start, and falls to
    /// 0 over TransitionOutDuration before the end. Example: 10 to 20 s with 2 s in and 4 s out
    /// gives 0.5 at 11 s and 0.25 at 19 s. With no current entry the result is 0.
    /// </summary>
    public float GetTransitionFactor(double positionSeconds)
    {
        if (_currentIndex < 0) return 0f;

        var entry = _entries[_currentIndex];
        float factor = 1f;

        if (entry.TransitionInDuration > 0)
        {
            float tInLocal = (float)(positionSeconds - entry.StartTime);
            if (tInLocal < entry.TransitionInDuration)
            {
                factor = MathF.Min(factor, tInLocal / entry.TransitionInDuration);
            }
        }

        if (entry.TransitionOutDuration > 0)
        {
            float tOutLocal = (float)(entry.EndTime - positionSeconds);
            if (tOutLocal < entry.TransitionOutDuration)
            {
                factor = MathF.Min(factor, tOutLocal / entry.TransitionOutDuration);
            }
        }

        return Math.Clamp(factor, 0f, 1f);
    }

    public void JumpToScene(int index, AudioEngine audio)
    {
        if (index < 0 || index >= _entries.Count)
            return;

        // Only seeks the audio; the scene switch happens when a later Update sees the new
        // position. Out-of-range indices are ignored.
        audio.Seek(_entries[index].StartTime);
    }

    public SceneEntry? GetEntry(int index)
    {
        if (index < 0 || index >= _entries.Count)
            return null;
        return _entries[index];
    }
}
