using NAudio.Dsp;

namespace PelvaLio.Sync;

/// <summary>
/// Turns the music's own channels into the Bass, Snare and Lead sync values (0..1): the level of
/// the low (below ~150 Hz), high (~2-6 kHz) and mid (~0.5-2 kHz) bands, each summed over its
/// mapped channels, kept as an envelope and scaled by its own decaying peak.
/// </summary>
public class SyncAnalyzer
{
    private const int Bands = 3; // 0 bass, 1 snare, 2 lead
    // A band quieter than this never reads as loud, however low its own peak has fallen.
    private const float PeakFloor = 0.05f;

    private BiQuadFilter[,,] _filters = new BiQuadFilter[0, Bands, 2];
    private readonly float[] _envelope = new float[Bands];
    private readonly float[] _peak = new float[Bands];
    private float _release;
    private float _peakDecay;
    private int _channels;

    public int[] BassChannels { get; set; }
    public int[] SnareChannels { get; set; }
    public int[] LeadChannels { get; set; }

    public float Bass => Level(0);
    public float Snare => Level(1);
    public float Lead => Level(2);

    public SyncAnalyzer()
    {
        // Default mapping: every channel a file can have counts.
        BassChannels = SnareChannels = LeadChannels = Enumerable.Range(0, 8).ToArray();
    }

    /// <summary>Starts over for a track of this rate and channel count.</summary>
    public void Reset(int sampleRate, int channels)
    {
        _channels = channels;
        _filters = new BiQuadFilter[channels, Bands, 2];
        for (int ch = 0; ch < channels; ch++)
        {
            // Two filters a band give steep enough skirts that a tone in one band stays out of
            // the others.
            _filters[ch, 0, 0] = BiQuadFilter.LowPassFilter(sampleRate, 150, 0.707f);
            _filters[ch, 0, 1] = BiQuadFilter.LowPassFilter(sampleRate, 150, 0.707f);
            _filters[ch, 1, 0] = BiQuadFilter.HighPassFilter(sampleRate, 2000, 0.707f);
            _filters[ch, 1, 1] = BiQuadFilter.LowPassFilter(sampleRate, 6000, 0.707f);
            _filters[ch, 2, 0] = BiQuadFilter.HighPassFilter(sampleRate, 500, 0.707f);
            _filters[ch, 2, 1] = BiQuadFilter.LowPassFilter(sampleRate, 2000, 0.707f);
        }
        Array.Clear(_envelope);
        Array.Clear(_peak);
        _release = MathF.Exp(-1f / (0.1f * sampleRate));
        _peakDecay = MathF.Exp(-1f / (4f * sampleRate));
    }

    /// <summary>Feeds interleaved samples of the track's own channels.</summary>
    public void Process(float[] buffer, int offset, int count)
    {
        if (_channels == 0) return;
        var filtered = new float[_channels, Bands];
        for (int i = offset; i + _channels <= offset + count; i += _channels)
        {
            for (int ch = 0; ch < _channels; ch++)
            {
                float x = buffer[i + ch];
                for (int band = 0; band < Bands; band++)
                    filtered[ch, band] = _filters[ch, band, 1].Transform(_filters[ch, band, 0].Transform(x));
            }
            Follow(0, filtered, BassChannels);
            Follow(1, filtered, SnareChannels);
            Follow(2, filtered, LeadChannels);
        }
    }

    private void Follow(int band, float[,] filtered, int[] channels)
    {
        float sum = 0;
        foreach (var ch in channels)
        {
            // Indexes past the file's channel count are ignored.
            if (ch >= 0 && ch < _channels) sum += MathF.Abs(filtered[ch, band]);
        }
        _envelope[band] = MathF.Max(sum, _envelope[band] * _release);
        _peak[band] = MathF.Max(_envelope[band], _peak[band] * _peakDecay);
    }

    private float Level(int band) => Math.Clamp(_envelope[band] / MathF.Max(_peak[band], PeakFloor), 0f, 1f);
}
