/*
 * Runs the demo in offline recording mode and checks the output folder: numbered PNG frames, a WAV
 * of the music, and an MP4 when an ffmpeg path is given. A run without that path must keep frames
 * and audio and make no MP4.
 */
using System.Diagnostics;
using NAudio.Wave;
using PelvaLio.Engine;
using Xunit;

namespace PelvaLio.Tests;

[Collection("Program")]
public class RecordingTests
{
    [Fact]
    public void ARecordingLeavesFramesMusicAndAnMp4()
    {
        var dir = Path.Combine(Directory.CreateTempSubdirectory("pelvalio-rec").FullName, "rec");
        var output = DemoProcess.RunInRepo("--record", "--record-duration", "1", "--record-output", dir,
            "--ffmpeg", "/usr/bin/ffmpeg", "--720p", "--start", "20");

        Assert.Contains("[Init] Mode: OFFLINE RECORDING", output);
        Assert.Contains("[Playing] Part 01", output);
        var frames = Directory.GetFiles(dir, "frame_*.png").Select(Path.GetFileName).Order().ToArray();
        // One second of recording yields 60 frames, frame_000000 to frame_000059; sorting makes
        // the check independent of directory order.
        Assert.Equal(Enumerable.Range(0, 60).Select(i => $"frame_{i:D6}.png"), frames);
        var last = DemoProcess.ReadPng(Path.Combine(dir, "frame_000059.png"));
        Assert.Equal((1280, 720), (last.Width, last.Height));
        Assert.True(DemoProcess.DistinctColours(last) > 8);

        using (var wav = new WaveFileReader(Path.Combine(dir, "audio.wav")))
        {
            Assert.Equal((44100, 2), (wav.WaveFormat.SampleRate, wav.WaveFormat.Channels));
            // Precision 1 compares to one decimal place; a nonzero byte shows the audio is not
            // silence.
            Assert.Equal(1.0, wav.TotalTime.TotalSeconds, 1);
            var pcm = new byte[wav.Length];
            wav.ReadExactly(pcm);
            Assert.Contains(pcm, b => b != 0);
        }

        var probe = Process.Start(new ProcessStartInfo("ffprobe",
            $"-v error -show_entries stream=codec_name,duration -of csv=p=0 {Path.Combine(dir, "demo.mp4")}")
            { RedirectStandardOutput = true })!;
        // Each ffprobe line is codec,duration for one stream; codec names are sorted so stream
        // order does not matter.
        var streams = probe.StandardOutput.ReadToEnd().Trim().Split('\n').Select(l => l.Split(',')).ToArray();
        Assert.Equal(new[] { "aac", "h264" }, streams.Select(s => s[0]).Order());
        Assert.All(streams, s => Assert.Equal(1.0, double.Parse(s[1]), 1));
    }

    [Fact]
    public void WithoutFfmpegTheFramesAndAudioAreKept()
    {
        var dir = Path.Combine(Directory.CreateTempSubdirectory("pelvalio-rec").FullName, "rec");
        var output = DemoProcess.RunInRepo("--record", "--record-duration", "0.1", "--record-output", dir, "--720p");

        Assert.Contains("left in", output);
        // 0.1 s gives 6 frames.
        Assert.Equal(6, Directory.GetFiles(dir, "frame_*.png").Length);
        Assert.True(File.Exists(Path.Combine(dir, "audio.wav")));
        Assert.False(File.Exists(Path.Combine(dir, "demo.mp4")));
    }

    [Fact]
    public void FramesAreFlippedTopDown()
    {
        byte[] rows = { 1, 1, 1, 1, 2, 2, 2, 2, 3, 3, 3, 3 };
        // A width of 1 with 3 rows makes each row 4 bytes here, so the rows swap end for end.
        OfflineRecorder.FlipRows(rows, 1, 3);
        Assert.Equal(new byte[] { 3, 3, 3, 3, 2, 2, 2, 2, 1, 1, 1, 1 }, rows);
    }
}
