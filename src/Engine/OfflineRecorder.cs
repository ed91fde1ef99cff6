/*
 * Captures a set number of frames plus the mix's audio into one bounded queue, and an encoder
 * thread writes them in queue order as PNG files and audio.wav. Start must run before CaptureFrame
 * and WriteAudioSamples, and captures after IsDone are ignored. Audio entries carry frame -1 to
 * tell them apart from pictures. Stop completes the queue, waits for the thread, closes the WAV
 * and runs FFmpeg over the files when its path exists.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using NAudio.Wave;
using Silk.NET.OpenGL;
using StbImageWriteSharp;

namespace PelvaLio.Engine;

/// <summary>
/// Offline recording: frames read from the bound read framebuffer become PNG files and the PCM
/// handed in becomes audio.wav, both written on an encoder thread; Stop encodes them with FFmpeg
/// when its path names a file.
/// </summary>
public class OfflineRecorder : IDisposable
{
    private readonly GL _gl;
    private readonly int _width;
    private readonly int _height;
    private readonly int _fps;
    private readonly string _ffmpegPath;
    private readonly string _outputDir;
    // Bounded, so capture waits for the encoder instead of holding every frame in memory.
    private readonly BlockingCollection<(int frame, byte[] data, int count)> _queue = new(8);
    private Thread? _encoder;
    private WaveFileWriter? _wav;
    private int _framesCaptured;

    public int TotalFrames { get; }
    public bool IsRecording { get; private set; }
    public bool IsDone => _framesCaptured >= TotalFrames;

    public OfflineRecorder(GL gl, int width, int height, int fps, float duration, string ffmpegPath, string outputDir)
    {
        _gl = gl;
        _width = width;
        _height = height;
        _fps = fps;
        // Rounded, so 10.01 s at 60 fps gives round(600.6) = 601 frames.
        TotalFrames = (int)MathF.Round(duration * fps);
        _ffmpegPath = ffmpegPath;
        _outputDir = outputDir;
    }

    public void Start()
    {
        Directory.CreateDirectory(_outputDir);
        // 16-bit stereo at 44.1 kHz matches the PCM that AudioEngine.ReadSamplesOffline returns,
        // so its bytes are written unchanged.
        _wav = new WaveFileWriter(Path.Combine(_outputDir, "audio.wav"), new WaveFormat(44100, 16, 2));
        // A background thread does not keep the process alive if Stop never runs.
        _encoder = new Thread(Encode) { IsBackground = true, Name = "OfflineRecorder" };
        _encoder.Start();
        IsRecording = true;
        Console.WriteLine($"[Recorder] Recording {TotalFrames} frames at {_width}x{_height}, {_fps} fps to {_outputDir}");
    }

    public unsafe void CaptureFrame()
    {
        if (!IsRecording || IsDone) return;
        var pixels = new byte[_width * _height * 4];
        fixed (byte* ptr = pixels)
            _gl.ReadPixels(0, 0, (uint)_width, (uint)_height, PixelFormat.Rgba, PixelType.UnsignedByte, ptr);
        // Add blocks while 8 entries are waiting. The index is taken before the increment, so the
        // first file is frame_000000.png.
        _queue.Add((_framesCaptured++, pixels, 0));
        // Logs progress once per second of video.
        if (_framesCaptured % _fps == 0)
            Console.WriteLine($"[Recorder] {_framesCaptured}/{TotalFrames} frames");
    }

    public void WriteAudioSamples(byte[] data, int count)
    {
        // The array is queued as it is, so the caller must not change it after this call.
        if (IsRecording) _queue.Add((-1, data, count));
    }

    /// <summary>OpenGL's rows run bottom-up and PNG's top-down.</summary>
    public static void FlipRows(byte[] pixels, int width, int height)
    {
        int rowBytes = width * 4;
        var temp = new byte[rowBytes];
        // Only height / 2 row pairs are swapped; with an odd height the middle row stays in place.
        for (int y = 0; y < height / 2; y++)
        {
            int top = y * rowBytes, bottom = (height - 1 - y) * rowBytes;
            Array.Copy(pixels, top, temp, 0, rowBytes);
            Array.Copy(pixels, bottom, pixels, top, rowBytes);
            Array.Copy(temp, 0, pixels, bottom, rowBytes);
        }
    }

    private void Encode()
    {
        var writer = new ImageWriter();
        foreach (var (frame, data, count) in _queue.GetConsumingEnumerable())
        {
            if (frame < 0)
            {
                _wav!.Write(data, 0, count);
                continue;
            }
            // The flip happens in place on the encoder thread, which now owns the captured array.
            FlipRows(data, _width, _height);
            // The D6 name matches the frame_%06d pattern handed to FFmpeg.
            using var stream = File.Create(Path.Combine(_outputDir, $"frame_{frame:D6}.png"));
            writer.WritePng(data, _width, _height, ColorComponents.RedGreenBlueAlpha, stream);
        }
    }

    /// <summary>Drains the encoder, closes audio.wav and runs FFmpeg when there is one.</summary>
    public void Stop()
    {
        if (!IsRecording) return;
        IsRecording = false;
        _queue.CompleteAdding();
        // Waiting here ensures every queued PNG and audio block is written before audio.wav is
        // closed.
        _encoder?.Join();
        _wav?.Dispose();
        Console.WriteLine($"[Recorder] Wrote {_framesCaptured} frames and audio.wav to {_outputDir}");

        if (!File.Exists(_ffmpegPath))
        {
            Console.WriteLine($"[Recorder] FFmpeg not found at '{_ffmpegPath}': frames and audio are left in {_outputDir} for encoding");
            return;
        }
        var psi = new ProcessStartInfo(_ffmpegPath) { WorkingDirectory = _outputDir, RedirectStandardError = true };
        // -shortest ends the video at the shorter of the frames and the audio.
        foreach (var arg in new[] { "-y", "-framerate", _fps.ToString(), "-i", "frame_%06d.png", "-i", "audio.wav",
                     "-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac", "-shortest", "demo.mp4" })
            psi.ArgumentList.Add(arg);
        using var ffmpeg = Process.Start(psi)!;
        // Reading stderr to its end before waiting keeps FFmpeg from stalling on a full pipe.
        var log = ffmpeg.StandardError.ReadToEnd();
        ffmpeg.WaitForExit();
        Console.WriteLine(ffmpeg.ExitCode == 0
            ? $"[Recorder] Encoded {Path.Combine(_outputDir, "demo.mp4")}"
            : $"[Recorder] FFmpeg failed ({ffmpeg.ExitCode}): {log.Trim().Split('\n').LastOrDefault()}");
    }

    /// <summary>
    /// A second Stop returns early, so disposing after Stop does nothing more.
    /// </summary>
    public void Dispose() => Stop();
}
