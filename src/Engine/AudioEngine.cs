using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using PelvaLio.Sync;

namespace PelvaLio.Engine;

/// <summary>
/// Music playback and sync: WAV tracks mixed at 44.1 kHz stereo float (735 frames = one 60 fps
/// frame), period sound modes, beep and flatline effects, and the Bass/Snare/Lead analysis.
/// </summary>
public class AudioEngine : IDisposable
{
    public enum AudioMode { C64, Amiga, Modern }

    private const int SampleRate = 44100;
    private const float CrossfadeSeconds = 1f;

    private readonly object _lock = new();
    private readonly SyncAnalyzer _analyzer = new();
    private readonly List<Track> _tracks = new();
    private MixingSampleProvider? _mixer;
    private PeriodSound? _output;
    private WaveOutEvent? _device;
    private Track? _current;
    private ISampleProvider? _flatline;
    private bool _paused;

    public float Bpm { get; set; } = 125;
    public int[] BassChannels { get => _analyzer.BassChannels; set => _analyzer.BassChannels = value; }
    public int[] SnareChannels { get => _analyzer.SnareChannels; set => _analyzer.SnareChannels = value; }
    public int[] LeadChannels { get => _analyzer.LeadChannels; set => _analyzer.LeadChannels = value; }
    public string? CurrentTrackPath => _current?.Path;

    /// <summary>Loaded, not paused and not at the end of the track (offline too).</summary>
    public bool IsPlaying => _current != null && !_paused && !_current.Ended;

    /// <summary>Opens the track and a sound output for it; false, with a console line, when it cannot.</summary>
    public bool Load(string path)
    {
        try
        {
            InitOffline(path);
            _device = new WaveOutEvent();
            _device.Init(new SampleToWaveProvider(_output!));
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Audio] Could not load {path}: {ex.Message}");
            return false;
        }
    }

    /// <summary>The same chain as Load with no output: ReadSamplesOffline pulls the mix.</summary>
    public void InitOffline(string path)
    {
        _mixer = new MixingSampleProvider(WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, 2));
        _output = new PeriodSound(_mixer, _lock);
        _current = OpenTrack(path, 0);
        _current.Volume = 1;
        _current.Target = 1;
        _mixer.AddMixerInput(_current);
    }

    public void Play() => _device?.Play();

    public void Pause()
    {
        _paused = true;
        _device?.Pause();
    }

    public void Resume()
    {
        _paused = false;
        _device?.Play();
    }

    public void Seek(double seconds)
    {
        lock (_lock)
        {
            foreach (var track in _tracks)
                track.Reader.CurrentTime = TimeSpan.FromSeconds(Math.Clamp(seconds, 0, track.Reader.TotalTime.TotalSeconds));
            // A track that played to its end left the mix; seeking back brings it in again.
            if (_current != null && _mixer != null && !_mixer.MixerInputs.Contains(_current))
                _mixer.AddMixerInput(_current);
        }
        if (!_paused && _device is { PlaybackState: PlaybackState.Stopped }) _device.Play();
    }

    /// <summary>
    /// Opens the new track at the current position and crossfades to it over UpdateCrossfade
    /// calls; CurrentTrackPath changes at once.
    /// </summary>
    public void SwitchTrackSmooth(string path)
    {
        if (_mixer == null || _current == null) return;
        try
        {
            lock (_lock)
            {
                var next = OpenTrack(path, _current.Reader.CurrentTime.TotalSeconds);
                _current.Target = 0;
                next.Target = 1;
                _current = next;
                _mixer.AddMixerInput(next);
            }
            Console.WriteLine($"[Audio] Crossfading to {Path.GetFileName(path)}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Audio] Could not switch to {path}: {ex.Message}");
        }
    }

    /// <summary>Moves every track's volume toward its target; a faded-out old track is dropped.</summary>
    public void UpdateCrossfade(float dt)
    {
        lock (_lock)
        {
            float step = dt / CrossfadeSeconds;
            foreach (var track in _tracks.ToArray())
            {
                track.Volume = track.Volume < track.Target
                    ? MathF.Min(track.Target, track.Volume + step)
                    : MathF.Max(track.Target, track.Volume - step);
                if (track != _current && track.Volume <= 0f)
                {
                    _mixer?.RemoveMixerInput(track);
                    _tracks.Remove(track);
                    track.Reader.Dispose();
                }
            }
        }
    }

    /// <summary>The volume the current track moves to; 0 mutes.</summary>
    public void SetTargetVolume(float v)
    {
        if (_current != null) _current.Target = v;
    }

    public void SetMode(AudioMode mode)
    {
        if (_output != null) _output.Mode = mode;
    }

    /// <summary>A short 1 kHz beep mixed over the music.</summary>
    public void TriggerBeep()
    {
        _mixer?.AddMixerInput(Tone().Take(TimeSpan.FromSeconds(0.1)));
    }

    /// <summary>A continuous 1 kHz tone until StopFlatline.</summary>
    public void StartFlatline()
    {
        if (_mixer == null || _flatline != null) return;
        _flatline = Tone();
        _mixer.AddMixerInput(_flatline);
    }

    public void StopFlatline()
    {
        if (_flatline == null) return;
        _mixer?.RemoveMixerInput(_flatline);
        _flatline = null;
    }

    /// <summary>
    /// The given number of frames of the full mix as 16-bit stereo PCM; count in bytes, 0 at the
    /// end of the track.
    /// </summary>
    public (byte[] samples, int count) ReadSamplesOffline(int frames)
    {
        var bytes = new byte[frames * 4];
        if (_output == null || _current == null || _current.Ended) return (bytes, 0);
        var floats = new float[frames * 2];
        int read = _output.Read(floats, 0, floats.Length);
        for (int i = 0; i < read; i++)
        {
            short s = (short)(Math.Clamp(floats[i], -1f, 1f) * short.MaxValue);
            bytes[i * 2] = (byte)s;
            bytes[i * 2 + 1] = (byte)(s >> 8);
        }
        return (bytes, read * 2);
    }

    public SyncData GetSyncData(float dt)
    {
        double position = _current?.Reader.CurrentTime.TotalSeconds ?? 0;
        double beats = position * Bpm / 60.0;
        int rows = (int)(beats * 4);
        return new SyncData
        {
            PositionSeconds = position,
            BeatNumber = (int)beats,
            BeatPhase = (float)(beats - Math.Floor(beats)),
            Row = rows % 64,
            Order = rows / 64,
            Bass = _analyzer.Bass,
            Snare = _analyzer.Snare,
            Lead = _analyzer.Lead,
            DeltaTime = dt,
        };
    }

    private static ISampleProvider Tone() => new SignalGenerator(SampleRate, 2)
    {
        Frequency = 1000,
        Gain = 0.25,
        Type = SignalGeneratorType.Sin,
    };

    private Track OpenTrack(string path, double seconds)
    {
        var reader = new WaveFileReader(path);
        var format = reader.WaveFormat;
        reader.CurrentTime = TimeSpan.FromSeconds(Math.Min(seconds, reader.TotalTime.TotalSeconds));
        ISampleProvider source = reader.ToSampleProvider();
        if (format.SampleRate != SampleRate)
            source = new WdlResamplingSampleProvider(source, SampleRate);
        var track = new Track(this, path, reader, source);
        _tracks.Add(track);
        _analyzer.Reset(SampleRate, format.Channels);
        Console.WriteLine($"[Audio] Loaded {Path.GetFileName(path)}: {format.SampleRate} Hz, {format.Channels} ch, " +
                          $"{reader.TotalTime.TotalSeconds:F1} s");
        return track;
    }

    public void Dispose()
    {
        _device?.Dispose();
        lock (_lock)
        {
            foreach (var track in _tracks) track.Reader.Dispose();
            _tracks.Clear();
        }
    }

    /// <summary>
    /// One WAV at 44.1 kHz on its own channels: feeds the analyser while it is the current track,
    /// then is widened to stereo at its fading volume.
    /// </summary>
    private sealed class Track : ISampleProvider
    {
        private readonly AudioEngine _engine;
        private readonly ISampleProvider _source;
        private readonly int _channels;
        private float[] _buffer = Array.Empty<float>();

        public string Path { get; }
        public WaveFileReader Reader { get; }
        public float Volume { get; set; }
        public float Target { get; set; }
        public bool Ended => Reader.Position >= Reader.Length;
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, 2);

        public Track(AudioEngine engine, string path, WaveFileReader reader, ISampleProvider source)
        {
            _engine = engine;
            Path = path;
            Reader = reader;
            _source = source;
            _channels = source.WaveFormat.Channels;
        }

        public int Read(float[] buffer, int offset, int count)
        {
            int frames = count / 2;
            if (_buffer.Length < frames * _channels) _buffer = new float[frames * _channels];
            // The mixer drops an input that returns short, so read until full or at the end.
            int got = 0;
            while (got < frames * _channels)
            {
                int n = _source.Read(_buffer, got, frames * _channels - got);
                if (n == 0) break;
                got += n;
            }
            if (_engine._current == this) _engine._analyzer.Process(_buffer, 0, got);
            int gotFrames = got / _channels;
            for (int f = 0; f < gotFrames; f++)
            {
                float left = _buffer[f * _channels];
                float right = _channels > 1 ? _buffer[f * _channels + 1] : left;
                buffer[offset + f * 2] = left * Volume;
                buffer[offset + f * 2 + 1] = right * Volume;
            }
            return gotFrames * 2;
        }
    }

    /// <summary>
    /// The period colour on the mix: C64 4-bit samples held to ~11 kHz, Amiga 8-bit held to
    /// ~22 kHz, Modern untouched. Reads under the engine's lock so seeks and switches never land
    /// mid-read.
    /// </summary>
    private sealed class PeriodSound : ISampleProvider
    {
        private readonly ISampleProvider _source;
        private readonly object _lock;
        private readonly float[] _held = new float[2];
        private long _frame;

        public AudioMode Mode { get; set; } = AudioMode.Modern;
        public WaveFormat WaveFormat => _source.WaveFormat;

        public PeriodSound(ISampleProvider source, object sync)
        {
            _source = source;
            _lock = sync;
        }

        public int Read(float[] buffer, int offset, int count)
        {
            int read;
            lock (_lock) read = _source.Read(buffer, offset, count);
            var mode = Mode;
            if (mode == AudioMode.Modern) return read;
            int hold = mode == AudioMode.C64 ? 4 : 2;
            float steps = mode == AudioMode.C64 ? 15f : 255f;
            for (int i = 0; i + 1 < read; i += 2, _frame++)
            {
                if (_frame % hold == 0)
                {
                    for (int ch = 0; ch < 2; ch++)
                        _held[ch] = MathF.Round((Math.Clamp(buffer[offset + i + ch], -1f, 1f) + 1f) / 2f * steps) / steps * 2f - 1f;
                }
                buffer[offset + i] = _held[0];
                buffer[offset + i + 1] = _held[1];
            }
            return read;
        }
    }
}
