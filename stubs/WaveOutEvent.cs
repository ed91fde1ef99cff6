// Stand-in for NAudio.WinMM's WaveOutEvent (Windows' winmm.dll and a sound card are not here):
// Play consumes the provider at its real rate, the bytes of ~10 ms every ~10 ms, and drops them,
// as a sound card would; it stops when the provider returns 0.
namespace NAudio.Wave;

public class WaveOutEvent : IDisposable
{
    private IWaveProvider? _provider;
    private Thread? _thread;
    private volatile PlaybackState _state = PlaybackState.Stopped;

    public PlaybackState PlaybackState => _state;

    public void Init(IWaveProvider provider) => _provider = provider;

    public void Play()
    {
        if (_provider == null) throw new InvalidOperationException("Init must be called before Play");
        _state = PlaybackState.Playing;
        if (_thread is { IsAlive: true }) return;
        _thread = new Thread(PlaybackLoop) { IsBackground = true, Name = "WaveOutEvent stand-in" };
        _thread.Start();
    }

    public void Pause()
    {
        if (_state == PlaybackState.Playing) _state = PlaybackState.Paused;
    }

    public void Stop()
    {
        _state = PlaybackState.Stopped;
        if (_thread != null && _thread != Thread.CurrentThread) _thread.Join();
        _thread = null;
    }

    private void PlaybackLoop()
    {
        var format = _provider!.WaveFormat;
        var buffer = new byte[Math.Max(format.BlockAlign, format.AverageBytesPerSecond / 100 / format.BlockAlign * format.BlockAlign)];
        var clock = System.Diagnostics.Stopwatch.StartNew();
        long played = 0;
        while (_state != PlaybackState.Stopped)
        {
            if (_state == PlaybackState.Paused) { Thread.Sleep(10); clock.Restart(); played = 0; continue; }
            // Read only as far as real time has gone, so the provider advances at its own rate.
            long due = (long)(clock.Elapsed.TotalSeconds * format.AverageBytesPerSecond);
            if (played >= due) { Thread.Sleep(5); continue; }
            int read = _provider.Read(buffer, 0, buffer.Length);
            if (read == 0) { _state = PlaybackState.Stopped; break; }
            played += read;
        }
    }

    public void Dispose() => Stop();
}
