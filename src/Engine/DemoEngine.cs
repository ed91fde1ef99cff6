/*
 * Runs the demo in a Silk.NET window. Run creates the window and hooks up its callbacks. OnLoad
 * then builds the GL context, the managers and the config-driven timeline, picks the music and, in
 * record mode, starts an offline recorder. OnRender does all per-frame work: it advances a
 * wall-clock position, builds SyncData, lets the timeline choose the active scene and switches
 * audio on scene changes. It then renders into an offscreen target and post-processes the result
 * to the window and, when recording, to a capture framebuffer. Key handlers and the render loop
 * share _wallClockTime, _paused, _loopSceneIndex, _lastSceneIndex and _running, which together
 * control position, looping and shutdown.
 */
using Silk.NET.Input;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using System.Diagnostics;
using PelvaLio.Engine;
using PelvaLio.Scenes;

namespace PelvaLio.Engine;

/// <summary>
/// Main demo engine: window management, OpenGL setup, demo loop
/// </summary>
public class DemoEngine : IDisposable
{
    /// <summary>
    /// These stay null until Run (window) and OnLoad (everything else) assign them.
    /// </summary>
    private IWindow? _window;
    private GL? _gl;
    private IInputContext? _input;
    private ShaderManager? _shaders;
    private AssetManager? _assets;
    private AudioEngine? _audio;
    private Timeline? _timeline;
    private PostProcessPipeline? _postProcess;
    private DemoConfig? _config;
    private RenderTarget? _retroTarget;
    private RenderTarget? _sceneTarget;
    private RenderTarget? _recordTarget;
    private readonly string _basePath;
    private double _lastFrameTime;
    private bool _running = true;
    /// <summary>
    /// Demo position in seconds. It grows by dt on each unpaused frame and replaces the audio
    /// position in SyncData. Start-time seeks, loop wraps and jumps overwrite it.
    /// </summary>
    private float _wallClockTime;
    private bool _autoScreenshot;
    private int _screenshotFrame;
    private string _screenshotPath;
    private bool _paused;
    private float _startTime;
    private float _captureTime;
    private bool _noAudio;
    private bool _fullscreen;
    private int _loopSceneIndex = -1;  // -1 = not looping
    /// <summary>
    /// Defaults to 1080p; the constructor may switch this to 4K or 720p.
    /// </summary>
    private int _renderWidth = 1920;
    private int _renderHeight = 1080;
    private string? _primaryMusicPath;
    private string? _orchestralMusicPath;
    private bool _recordMode;
    private float _recordDuration;
    /// <summary>
    /// Starts at -1 so the first rendered frame runs the scene-change block. JumpTo resets it to -1
    /// to force that block again.
    /// </summary>
    private int _lastSceneIndex = -1;
    private string _ffmpegPath = "";
    private string _recordOutput = "";

    /// <summary>
    /// Maps scene names from the config to constructors. RegisterScenes skips any config entry
    /// whose name is not a key here. Play order comes from the config, not from this table.
    /// </summary>
    private static readonly Dictionary<string, Func<Scenes.IScene>> SceneFactory = new()
    {
        ["Part00Boot"] = () => new Part00Boot(),
        ["Part01C64Parade"] = () => new Part01C64Parade(),
        ["Part02DiskSwap"] = () => new Part02DiskSwap(),
        ["Part03AmigaScene"] = () => new Part03AmigaScene(),
        ["Part04Censor"] = () => new Part04Censor(),
        ["Part05Bodyverse"] = () => new Part05Bodyverse(),
        ["Part12Escape"] = () => new Part12Escape(),
        ["Part13Outro"] = () => new Part13Outro(),
        ["Part06Bloodstream"] = () => new Part06Bloodstream(),
        ["Part09Heart"] = () => new Part09Heart(),
        ["Part08Lungs"] = () => new Part08Lungs(),
        ["Part07Liver"] = () => new Part07Liver(),
        ["Part10Nerve"] = () => new Part10Nerve(),
        ["Part11Mouth"] = () => new Part11Mouth(),
        ["TestRasterBars"] = () => new TestRasterBars(),
    };

    /// <summary>Access timeline for debug inspection (render pause).</summary>
    public Timeline? Timeline => _timeline;
    
    /// <summary>Access audio for debug inspection.</summary>
    public AudioEngine? Audio => _audio;
    
    /// <summary>Access config for debug inspection.</summary>
    public DemoConfig? Config => _config;

    /// <summary>
    /// Only stores options; no window or GL work happens until Run. is4K wins over lowRes, so
    /// passing both gives 3840x2160.
    /// </summary>
    public DemoEngine(string basePath, bool autoScreenshot = false, string? screenshotPath = null,
        float startTime = 0f, float captureTime = 3f, bool lowRes = false, bool noAudio = false,
        bool is4K = false, bool fullscreen = false, bool record = false, float recordDuration = 0f,
        string? ffmpegPath = null, string? recordOutput = null)
    {
        _basePath = basePath;
        _autoScreenshot = autoScreenshot;
        _screenshotPath = screenshotPath ?? Path.Combine(basePath, "screenshot.bmp");
        _startTime = startTime;
        _captureTime = captureTime;
        if (is4K) { _renderWidth = 3840; _renderHeight = 2160; }
        else if (lowRes) { _renderWidth = 1280; _renderHeight = 720; }
        _noAudio = noAudio;
        _fullscreen = fullscreen;
        _recordMode = record;
        _recordDuration = recordDuration;
        _ffmpegPath = ffmpegPath ?? "";
        _recordOutput = recordOutput ?? Path.Combine(basePath, "recording");
    }

    /// <summary>
    /// Blocks inside the window loop until the window closes. In record mode the window is only a
    /// 640x360 preview with VSync off, and frames are rendered offscreen at the full render size.
    /// </summary>
    public void Run()
    {
        var winW = _recordMode ? 640 : _renderWidth;
        var winH = _recordMode ? 360 : _renderHeight;
        var options = WindowOptions.Default with
        {
            Title = _recordMode ? "TG2026 - RECORDING" : "TG2026 - Body.mod - Pixel Forge",
            Size = new Silk.NET.Maths.Vector2D<int>(winW, winH),
            WindowState = _fullscreen ? WindowState.Fullscreen : WindowState.Normal,
            VSync = !_recordMode, // uncap FPS in record mode for faster rendering
            API = new GraphicsAPI(ContextAPI.OpenGL, ContextProfile.Core, ContextFlags.Default, new APIVersion(4, 6))
        };

        _window = Window.Create(options);
        
        // Handlers must be attached before _window.Run, which raises Load first.
        _window.Load += OnLoad;
        _window.Update += OnUpdate;
        _window.Render += OnRender;
        _window.Closing += OnClosing;

        _window.Run();
    }

    private void OnLoad()
    {
        // The GL context and input need a loaded window, so they are created here rather than in
        // Run.
        _gl = _window!.CreateOpenGL();
        _input = _window.CreateInput();

        // Keyboard handling
        foreach (var keyboard in _input.Keyboards)
        {
            keyboard.KeyDown += OnKeyDown;
        }

        // Print GPU info
        Console.WriteLine($"[DemoEngine] OpenGL {_gl.GetStringS(Silk.NET.OpenGL.StringName.Version)}");
        Console.WriteLine($"[DemoEngine] GPU: {_gl.GetStringS(Silk.NET.OpenGL.StringName.Renderer)}");
        Console.WriteLine($"[DemoEngine] Vendor: {_gl.GetStringS(Silk.NET.OpenGL.StringName.Vendor)}");
        Console.WriteLine($"[DemoEngine] Resolution: {_renderWidth}x{_renderHeight}");
        Console.WriteLine();
        Console.WriteLine("[Controls]");
        Console.WriteLine("  0-9    Jump to part 0-9");
        Console.WriteLine("  A-D    Jump to part 10-13");
        Console.WriteLine("  F, F11 Toggle fullscreen");
        Console.WriteLine("  L      Loop current part");
        Console.WriteLine("  Space  Pause/resume");
        Console.WriteLine("  Esc    Quit");
        Console.WriteLine();

        // Falls back to a demo/shaders subfolder when basePath has no shaders directory.
        var shaderBase = Path.Combine(_basePath, "shaders");
        if (!Directory.Exists(shaderBase))
            shaderBase = Path.Combine(_basePath, "demo", "shaders");
        var assetBase = Path.Combine(_basePath, "assets");
        // One loader resolves file paths for the shader manager, the asset manager and the config.
        var resourceLoader = new ResourceLoader(_basePath);

        _shaders = new ShaderManager(_gl!, shaderBase, resourceLoader);
        _assets = new AssetManager(_gl!, assetBase, resourceLoader);
        _audio = new AudioEngine();
        _timeline = new Timeline();
        _postProcess = new PostProcessPipeline(_gl!, _shaders);
        _config = new DemoConfig(assetBase, resourceLoader);
        // The config must be loaded before the channel mapping, BPM and scene list below are read
        // from it.
        _config.Load();

        // Apply channel mapping from config
        if (_config.Timeline.ChannelMapping != null)
        {
            // Only mapping arrays present in the config replace the AudioEngine's own channel
            // lists.
            if (_config.Timeline.ChannelMapping.Bass != null) _audio.BassChannels = _config.Timeline.ChannelMapping.Bass;
            if (_config.Timeline.ChannelMapping.Snare != null) _audio.SnareChannels = _config.Timeline.ChannelMapping.Snare;
            if (_config.Timeline.ChannelMapping.Lead != null) _audio.LeadChannels = _config.Timeline.ChannelMapping.Lead;
        }
        // A missing or non-positive BPM falls back to 125.
        _audio.Bpm = _config.Timeline.Bpm > 0 ? _config.Timeline.Bpm : 125;

        // Create scene render target at configured resolution
        _sceneTarget = new RenderTarget(_gl!, (uint)_renderWidth, (uint)_renderHeight);
        if (_recordMode)
            _recordTarget = new RenderTarget(_gl!, (uint)_renderWidth, (uint)_renderHeight);
        _retroTarget = new RenderTarget(_gl!, 320, 200); // kept for ScreenCapture
        
        // Standard alpha blending is enabled once for the whole run.
        _gl!.Enable(EnableCap.Blend);
        _gl!.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);

        _postProcess.Load();

        // Register scene factory for config loading
        RegisterScenes();
        _timeline.LoadAll(_gl!, _shaders, _assets);

        // Load music from config
        string? musicPath = null;
        // Each track is looked up under assets/ first, then at the raw configured path. A null
        // result falls through to the built-in default file.
        if (!string.IsNullOrEmpty(_config.Timeline.MusicFile))
            musicPath = resourceLoader.GetFilePath("assets/" + _config.Timeline.MusicFile)
                ?? resourceLoader.GetFilePath(_config.Timeline.MusicFile);
        var orchPath = _config?.Timeline.OrchestralFile;
        if (orchPath != null)
            _orchestralMusicPath = resourceLoader.GetFilePath("assets/" + orchPath)
                ?? resourceLoader.GetFilePath(orchPath);
        if (_orchestralMusicPath == null)
            _orchestralMusicPath = resourceLoader.GetFilePath("assets/music/abm_orchestral.wav");
        if (musicPath == null)
            musicPath = resourceLoader.GetFilePath("assets/music/abm_synthwave.wav");
        if (musicPath != null)
        {
            // Record mode opens the track for offline sample reads instead of playing it. With
            // --noaudio the track still plays at zero target volume, so IsPlaying-driven sync
            // keeps working.
            if (_recordMode)
            {
                _audio.InitOffline(musicPath);
                _primaryMusicPath = musicPath;
            }
            else if (_audio.Load(musicPath))
            {
                _primaryMusicPath = musicPath;
                _audio.Play();
                if (_noAudio) { _audio.SetTargetVolume(0); Console.WriteLine("[DemoEngine] Audio muted (--noaudio)"); }
            }
        }

        // Seeks the audio and sets the wall clock together so picture and sound start at the same
        // position.
        if (_startTime > 0)
        {
            _audio?.Seek(_startTime);
            _wallClockTime = _startTime;
        }

        // Initialize offscreen recorder
        if (_recordMode && _gl != null)
        {
            // With no duration given, recording runs to the end time of the last timeline entry,
            // or 300 s when there is none. For example, a last scene ending at 245 gives 245 s at
            // 60 fps.
            if (_recordDuration <= 0)
            {
                var lastScene = _timeline!.GetEntry(_timeline.SceneCount - 1);
                _recordDuration = lastScene != null ? (float)lastScene.EndTime : 300f;
            }
            _recorder = new OfflineRecorder(_gl!, _renderWidth, _renderHeight, 60, _recordDuration, _ffmpegPath, _recordOutput);
            _recorder.Start();
        }

        _lastFrameTime = _window.Time;
    }

    /// <summary>
    /// Matching is case-insensitive. Null or unrecognised names give Cut; for example "Glitch" maps
    /// to Glitch.
    /// </summary>
    private static Timeline.TransitionType ParseTransition(string? name) => name?.ToLower() switch
    {
        "fade" or "fadetoblack" => Timeline.TransitionType.FadeToBlack,
        "glitch" => Timeline.TransitionType.Glitch,
        "pixelatezoom" => Timeline.TransitionType.PixelateZoom,
        "copperwipe" => Timeline.TransitionType.CopperWipe,
        _ => Timeline.TransitionType.Cut
    };

    /// <summary>
    /// Turns config scene entries into timeline entries. An empty or missing list yields a single
    /// 0–300 s test scene with cut transitions.
    /// </summary>
    private void RegisterScenes()
    {
        var scenes = _config!.Timeline.Scenes;
        if (scenes == null || scenes.Count == 0)
        {
            Console.WriteLine("[DemoEngine] No scenes in config, using test scene");
            _timeline!.AddScene(new Timeline.SceneEntry(new TestRasterBars(), 0, 300,
                Timeline.TransitionType.Cut, 0f, Timeline.TransitionType.Cut, 0f));
            return;
        }

        foreach (var cfg in scenes)
        {
            if (cfg.Name == null || !SceneFactory.TryGetValue(cfg.Name, out var factory)) continue;

            // Support both StartTime/EndTime and Duration
            float startTime, endTime;
            // Entries with only a Duration are chained after the end of the last added entry. For
            // example, a previous end of 40 and a duration of 12 give 40–52. Skipped entries with
            // unknown names do not advance the chain.
            if (cfg.Duration > 0 && cfg.StartTime == 0 && cfg.EndTime == 0)
            {
                var prev = _timeline!.SceneCount > 0 ? (float)_timeline.GetEntry(_timeline.SceneCount - 1).EndTime : 0f;
                startTime = prev;
                endTime = prev + cfg.Duration;
            }
            else
            {
                startTime = cfg.StartTime;
                endTime = cfg.EndTime;
            }

            // A plain Transition value takes precedence over TransitionIn.
            var transIn = ParseTransition(cfg.Transition ?? cfg.TransitionIn);
            _timeline!.AddScene(new Timeline.SceneEntry(
                factory(), startTime, endTime,
                transIn, cfg.TransitionInDuration,
                ParseTransition(cfg.TransitionOut), cfg.TransitionOutDuration));
        }
    }

    private void OnUpdate(double deltaTime)
    {
    }

    /// <summary>
    /// All per-frame logic lives here; OnUpdate does nothing.
    /// </summary>
    private void OnRender(double deltaTime)
    {
        if (_gl == null) return;

        // Offline record mode: when done, stop the recorder and close
        if (!_running)
        {
            if (_recorder is { IsRecording: true })
                _recorder.Stop();
            try { _window?.Close(); } catch { }
            return;
        }

        // In record mode, render at fixed timestep for deterministic offline output
        var dt = _recordMode ? 1.0f / 60.0f : (float)deltaTime;
        // Returning before the clock advances freezes the position while paused.
        if (_paused) return;

        _wallClockTime += dt;

        // Get sync data from audio (pause-aware: use wall clock when not playing)
        SyncData syncData;
        // While audio plays, its sync data is used but the position is replaced by the wall clock.
        // Otherwise a synthetic Bass value swings between 0 and 1 (0.5 at t=0) so effects still
        // move.
        if (_audio != null && _audio.IsPlaying)
        {
            syncData = _audio.GetSyncData(dt);
            // Override position with accumulated wall clock
            syncData.PositionSeconds = _wallClockTime;
            syncData.Audio = _audio; // attach audio engine for effects
            syncData.ScreenWidth = _renderWidth;
            syncData.ScreenHeight = _renderHeight;
        }
        else
        {
            syncData = new SyncData
            {
                PositionSeconds = _wallClockTime,
                DeltaTime = dt,
                Bass = 0.5f + 0.5f * MathF.Sin(_wallClockTime * 4.0f),
                Audio = _audio,
                ScreenWidth = _renderWidth,
                ScreenHeight = _renderHeight
            };
        }

        // Part looping: if looping, force back to start of looped scene
        if (_loopSceneIndex >= 0 && _timeline != null)
        {
            var entry = _timeline.GetEntry(_loopSceneIndex);
            if (entry != null && syncData.PositionSeconds >= entry.EndTime)
            {
                // Seek audio back to loop start, preserve wall clock tracking
                _audio?.Seek(entry.StartTime);
                _wallClockTime = (float)entry.StartTime;
                syncData.PositionSeconds = entry.StartTime;
            }
        }

        // Update timeline (handles crossfade scene blending)
        var activeScene = _timeline?.Update(ref syncData);
        var curIdx = _timeline?.CurrentIndex ?? -1;
        // Runs once per index change, including the first frame and the frame after a jump.
        if (curIdx != _lastSceneIndex && _audio != null)
        {
            Console.WriteLine($"[Playing] {activeScene?.Name ?? "unknown"}");
            // Switch audio mode on scene change
            var scenes = _config!.Timeline.Scenes;
            if (scenes != null && curIdx >= 0 && curIdx < scenes.Count)
            {
                var sc = scenes[curIdx];
                // The audio mode match is case-insensitive; any other value, including null,
                // selects Modern.
                var mode = sc.AudioMode?.ToLower() switch
                {
                    "c64" => AudioEngine.AudioMode.C64,
                    "amiga" => AudioEngine.AudioMode.Amiga,
                    _ => AudioEngine.AudioMode.Modern
                };
                _audio.SetMode(mode);

                // Orchestral swap via music flag in the scene config
                if (_orchestralMusicPath != null)
                {
                    // Scenes flagged "orchestral" use the orchestral track and all others use the
                    // primary one. The track switches only when it differs from the current one,
                    // so consecutive scenes keep playing without restarting, and the mute is
                    // reapplied after a switch.
                    var wantPath = sc.Music?.ToLower() == "orchestral"
                        ? _orchestralMusicPath
                        : _primaryMusicPath ?? "";
                    if (wantPath != "" && wantPath != _audio!.CurrentTrackPath)
                    {
                        _audio.SwitchTrackSmooth(wantPath);
                        if (_noAudio) _audio.SetTargetVolume(0);
                    }
                }
            }
            // CRT is on for timeline indices up to 3, which includes -1 when no entry is current.
            _postProcess!.CrtEnabled = curIdx <= 3; // text scenes have CRT
            _lastSceneIndex = curIdx;
        }

        // Tick crossfade timer before recording
        _audio?.UpdateCrossfade(dt);

        _gl.ClearColor(0, 0, 0, 1);

        if (activeScene != null)
        {
            // Bind and render scene directly into scene target
            _sceneTarget!.Bind();
            _gl.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
            activeScene.Render(_gl, syncData);
            _sceneTarget.Unbind((uint)_renderWidth, (uint)_renderHeight);

            // Apply post-processing via fullscreen pass
            var transFactor = _timeline!.GetTransitionFactor(syncData.PositionSeconds);
            // In record mode this pass targets the preview window's size; otherwise it targets the
            // render size. The last argument 0 selects the default framebuffer.
            _postProcess!.Apply(_sceneTarget, syncData, transFactor,
                _recordMode ? (uint)(_window?.Size.X ?? 640) : (uint)_renderWidth,
                _recordMode ? (uint)(_window?.Size.Y ?? 360) : (uint)_renderHeight, 0);

            // In record mode, also render post-processed output into the recording FBO
            if (_recorder is { IsRecording: true } && _recordTarget != null)
            {
                // A second pass renders at full resolution into the record framebuffer. That
                // framebuffer is then bound for reading so CaptureFrame reads it, and unbound
                // afterwards.
                _postProcess.Apply(_sceneTarget, syncData, transFactor,
                    (uint)_renderWidth, (uint)_renderHeight,
                    _recordTarget.Fbo);
                _gl.BindFramebuffer(FramebufferTarget.ReadFramebuffer, _recordTarget.Fbo);
                _recorder.CaptureFrame();
                _gl.BindFramebuffer(FramebufferTarget.ReadFramebuffer, 0);

                // Send audio samples to encoder thread
                var pcmBatch = 735;
                var (samples, count) = _audio?.ReadSamplesOffline(pcmBatch) ?? (Array.Empty<byte>(), 0);
                if (count > 0) _recorder.WriteAudioSamples(samples, count);

                // Only flags shutdown here; the window closes on the next frame through the check
                // at the top.
                if (_recorder.IsDone)
                {
                    _running = false;
                    return;
                }
            }
        }
        else
        {
            // With no active scene, the default framebuffer is just cleared to black.
            _gl.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
            _gl.Viewport(0, 0, (uint)_renderWidth, (uint)_renderHeight);
            _gl.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
        }

        // Auto-screenshot: capture after delay
        if (_autoScreenshot)
        {
            _screenshotFrame++;
            // Use wall clock when audio not available (screenshot/--notime mode)
            if (syncData.PositionSeconds >= _captureTime ||
                (_wallClockTime >= _captureTime && !(_audio?.IsPlaying ?? false)))
            {
                ScreenCapture.SaveScreenshot(_gl, (uint)_renderWidth, (uint)_renderHeight, _screenshotPath);
                _running = false;
                _window?.Close();
                return;
            }
        }

    }

    private void OnKeyDown(IKeyboard keyboard, Key key, int scancode)
    {
        if (key == Key.Escape)
        {
            _running = false;
            _window?.Close();
            return;
        }

        // Space = pause/resume
        if (key == Key.Space)
        {
            // Pausing also pauses the audio so it stays aligned with the frozen wall clock.
            _paused = !_paused;
            if (_paused) _audio?.Pause(); else _audio?.Resume();
            return;
        }

        // L = toggle part looping
        if (key == Key.L)
        {
            if (_loopSceneIndex >= 0)
            {
                // Already looping, stop
                _loopSceneIndex = -1;
                return;
            }
            // Start looping current part
            _loopSceneIndex = _timeline?.CurrentIndex ?? -1;
            return;
        }

        // Number keys = jump to part 0-9, letters = parts 10-13
        int sceneIdx = key switch
        {
            Key.Number0 => 0,
            Key.Number1 => 1,
            Key.Number2 => 2,
            Key.Number3 => 3,
            Key.Number4 => 4,
            Key.Number5 => 5,
            Key.Number6 => 6,
            Key.Number7 => 7,
            Key.Number8 => 8,
            Key.Number9 => 9,
            Key.A => 10,
            Key.B => 11,
            Key.C => 12,
            Key.D => 13,
            _ => -1
        };

        if (sceneIdx >= 0)
        {
            JumpTo(sceneIdx);
            return;
        }

        // F = fullscreen toggle
        if (key == Key.F || key == Key.F11)
        {
            if (_window != null)
                _window.WindowState = _window.WindowState == WindowState.Fullscreen
                    ? WindowState.Normal : WindowState.Fullscreen;
            return;
        }
    }

    private OfflineRecorder? _recorder;

    /// <summary>
    /// Moves audio and clock to the start of the given timeline entry; an index with no entry is
    /// ignored. Seek errors are swallowed, and an active loop is left as it is.
    /// </summary>
    private void JumpTo(int sceneIndex)
    {
        var targetEntry = _timeline?.GetEntry(sceneIndex);
        if (targetEntry == null) return;
        
        try { _audio?.Seek(targetEntry.StartTime); } catch { }
        _wallClockTime = (float)targetEntry.StartTime;
        _lastSceneIndex = -1; // Force scene refresh on next frame
    }

    private void OnClosing()
    {
        // Covers closing through the window itself, not only through Escape.
        _running = false;
    }

    /// <summary>
    /// The recorder and audio are released first. GL objects go before the GL context, and the
    /// window goes last. Errors during GL cleanup are swallowed.
    /// </summary>
    public void Dispose()
    {
        _recorder?.Dispose();
        _audio?.Dispose();
        try { _timeline?.UnloadAll(_gl); _postProcess?.Dispose();
              _sceneTarget?.Dispose(); _recordTarget?.Dispose(); _retroTarget?.Dispose();
              _assets?.Dispose(); _shaders?.Dispose();
        } catch { }
        _gl?.Dispose();
        try { _window?.Dispose(); } catch { }
    }
}
