/*
 * Tests AudioEngine without a sound card. Each test writes a WAV of sine tones into a fresh temp
 * folder and opens it with InitOffline. It then pulls the mix with ReadSamplesOffline and checks
 * the sync values, position, beat, mode and beep or crossfade level against the numbers those
 * tones should give. MusicTests instead runs the built program from the repository and compares
 * the printed part and crossfade lines in their order.
 */
using NAudio.Wave;
using PelvaLio.Engine;
using Xunit;

namespace PelvaLio.Tests;

/// <summary>AudioEngine in offline mode, on WAV files written here.</summary>
public class AudioEngineTests
{
    private const int Rate = 44100;

    /// <summary>A 16-bit WAV whose channel c holds tones[c] (Hz, 0 = silence) for the given seconds.</summary>
    private static string Wav(double seconds, params double[] tones)
    {
        // A new temp folder for each call, so tests in the same run never write over each other's
        // track.
        var path = Path.Combine(Directory.CreateTempSubdirectory("pelvalio-audio").FullName, "track.wav");
        using var writer = new WaveFileWriter(path, new WaveFormat(Rate, 16, tones.Length));
        // Frames are (int)(seconds * Rate): 0.05 s gives 2205 frames. Each frame writes one sample
        // per tone, so the tone count sets the channel count. Tones are at amplitude 0.5.
        for (int i = 0; i < (int)(seconds * Rate); i++)
            foreach (var hz in tones)
                writer.WriteSample(hz == 0 ? 0f : 0.5f * MathF.Sin((float)(2 * Math.PI * hz * i / Rate)));
        return path;
    }

    private static AudioEngine Offline(string path, Action<AudioEngine>? setup = null)
    {
        var audio = new AudioEngine();
        setup?.Invoke(audio);
        audio.InitOffline(path);
        return audio;
    }

    /// <summary>The next frames of the mix as left-channel floats.</summary>
    private static float[] Left(AudioEngine audio, int frames)
    {
        var (bytes, count) = audio.ReadSamplesOffline(frames);
        // Reads the mix as 16-bit stereo, 4 bytes a frame with the left sample first, scaled to
        // -1..1 by 32768. For example, 2940 bytes give 735 left samples.
        return Enumerable.Range(0, count / 4).Select(f => BitConverter.ToInt16(bytes, f * 4) / 32768f).ToArray();
    }

    private static double Rms(float[] samples) => Math.Sqrt(samples.Average(s => (double)s * s));

    /// <summary>Energy at 1 kHz (Goertzel) per sample.</summary>
    private static double At1kHz(float[] samples)
    {
        // Goertzel recurrence at 1000 Hz. Dividing by the length lets windows of different sizes
        // be compared. A steady 1 kHz sine of amplitude A comes out near A/2, so the 0.05
        // threshold asks for roughly 0.1 of amplitude.
        double coeff = 2 * Math.Cos(2 * Math.PI * 1000 / Rate), s1 = 0, s2 = 0;
        foreach (var x in samples) (s1, s2) = (x + coeff * s1 - s2, s1);
        return Math.Sqrt(s1 * s1 + s2 * s2 - coeff * s1 * s2) / samples.Length;
    }

    [Theory]
    [InlineData(60, true)]
    [InlineData(4000, false)]
    public void LowTonesDriveBassAndHighTonesDriveSnare(double hz, bool bassHigh)
    {
        using var audio = Offline(Wav(1, hz));
        // Half a second of the tone is read before the sync values are taken.
        Left(audio, Rate / 2);
        var sync = audio.GetSyncData(0.016f);
        Assert.True(bassHigh ? sync.Bass > 0.7f && sync.Snare < 0.2f : sync.Snare > 0.7f && sync.Bass < 0.2f,
            $"bass {sync.Bass}, snare {sync.Snare}");
    }

    [Fact]
    public void ChannelsLeftOutOfTheMappingDoNotCount()
    {
        // Channel 0 is silent and channel 1 holds 60 Hz. In the first mapping, 7 is past this
        // stereo file's channels, so only the silent channel counts and Bass stays low. Mapping
        // channel 1 alone makes Bass high.
        var path = Wav(1, 0, 60);
        using var left = Offline(path, a => a.BassChannels = new[] { 0, 7 });
        using var right = Offline(path, a => a.BassChannels = new[] { 1 });
        Left(left, Rate / 2);
        Left(right, Rate / 2);
        Assert.True(left.GetSyncData(0).Bass < 0.1f);
        Assert.True(right.GetSyncData(0).Bass > 0.7f);
    }

    [Fact]
    public void SeekMovesThePositionAndTheBeatFollowsIt()
    {
        using var audio = Offline(Wav(4, 440));
        audio.Bpm = 125;
        audio.Seek(3.0);
        // The 0.5 passed in comes back unchanged as DeltaTime.
        var sync = audio.GetSyncData(0.5f);
        // 3 s at 125 BPM is 6.25 beats: beat 6, a quarter through, row 25.
        Assert.Equal(3.0, sync.PositionSeconds, 2);
        Assert.Equal((6, 25, 0, 0.5f), (sync.BeatNumber, sync.Row, sync.Order, sync.DeltaTime));
        Assert.Equal(0.25f, sync.BeatPhase, 3);
    }

    [Fact]
    public void OfflineReadsComeIn60FpsFramesUntilTheEnd()
    {
        using var audio = Offline(Wav(0.05, 440, 440));
        Assert.True(audio.IsPlaying);
        // 735 frames is one frame at 60 fps (44100 / 60). At 4 bytes a frame that is 2940 bytes.
        // The file holds 2205 frames, so after 735 and then up to 2000 more there is nothing left,
        // the next read gives 0 and playback counts as ended.
        var (samples, count) = audio.ReadSamplesOffline(735);
        Assert.Equal((2940, 2940), (samples.Length, count));
        audio.ReadSamplesOffline(2000);
        Assert.Equal(0, audio.ReadSamplesOffline(735).count);
        Assert.False(audio.IsPlaying);
    }

    [Fact]
    public void C64ModeLeavesAtMostSixteenLevels()
    {
        using var audio = Offline(Wav(1, 440));
        audio.SetMode(AudioEngine.AudioMode.C64);
        var (bytes, count) = audio.ReadSamplesOffline(Rate / 4);
        // Every 16-bit sample of both channels is counted. At least 4 distinct values are
        // required, so silence or a constant output cannot pass.
        var levels = Enumerable.Range(0, count / 2).Select(i => BitConverter.ToInt16(bytes, i * 2)).Distinct().Count();
        Assert.InRange(levels, 4, 16);
    }

    [Fact]
    public void ASwitchChangesTheTrackAtOnceAndEndsWithOnlyTheNewOne()
    {
        // A full-level 0.5 sine has an RMS of about 0.35. Halfway through the fade the old tone
        // must still be above 0.05, and once the fade is complete the mix must be near silence, as
        // the new track is silent.
        var silent = Wav(3, 0);
        using var audio = Offline(Wav(3, 440));
        Left(audio, Rate / 2);
        audio.SwitchTrackSmooth(silent);
        Assert.Equal(silent, audio.CurrentTrackPath);
        audio.UpdateCrossfade(0.5f);
        Assert.True(Rms(Left(audio, Rate / 10)) > 0.05, "the old track stopped without a fade");
        audio.UpdateCrossfade(1f);
        Assert.True(Rms(Left(audio, Rate / 10)) < 0.001, "the old track is still audible");
    }

    [Fact]
    public void ABeepSoundsForAboutATenthAndAFlatlineUntilStopped()
    {
        // The track is silent, so any 1 kHz energy comes from the beep alone.
        using var audio = Offline(Wav(3, 0));
        audio.TriggerBeep();
        // Rate / 12 is about 83 ms, inside the beep. Skipping Rate / 50 (about 20 ms) more puts
        // the next window past roughly 0.1 s, where the beep must be gone.
        Assert.True(At1kHz(Left(audio, Rate / 12)) > 0.05);
        Left(audio, Rate / 50);
        Assert.True(At1kHz(Left(audio, Rate / 10)) < 0.001);

        audio.StartFlatline();
        // A full second is read before checking, so the flatline has to outlast a beep's tenth of
        // a second.
        Left(audio, Rate);
        Assert.True(At1kHz(Left(audio, Rate / 10)) > 0.05);
        audio.StopFlatline();
        Assert.True(At1kHz(Left(audio, Rate / 10)) < 0.001);
    }

    [Fact]
    public void LoadingAMissingFileFails()
    {
        using var audio = new AudioEngine();
        // A missing file is reported by a false return, not by an exception.
        Assert.False(audio.Load("/no/such/track.wav"));
        Assert.False(audio.IsPlaying);
    }
}

/// <summary>
/// Shares the "Program" collection with the other tests that run the program, so none of them run
/// in parallel.
/// </summary>
[Collection("Program")]
public class MusicTests
{
    [Fact]
    public void TheHeartPartCrossfadesToTheOrchestralTrackAndTheNextPartBack()
    {
        // Starting at 159 s and capturing at 161 s covers two part changes. Only the [Playing] and
        // "[Audio] Cross" lines are kept, and they must match in exactly this order.
        var output = DemoProcess.RunInRepo("--start", "159", "--capture-at", "161", "--720p",
            "--screenshot", Path.Combine(Directory.CreateTempSubdirectory("pelvalio-music").FullName, "shot.png"));

        var lines = output.Split('\n').Where(l => l.StartsWith("[Playing]") || l.StartsWith("[Audio] Cross")).ToArray();
        Assert.Equal(new[]
        {
            "[Playing] Part 09: Heart Tribute", "[Audio] Crossfading to abm_orchestral.wav",
            "[Playing] Part 10: Nerve Network", "[Audio] Crossfading to abm_synthwave.wav",
        }, lines);
    }
}
