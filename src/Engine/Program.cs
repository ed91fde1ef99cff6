namespace PelvaLio.Engine;

public static class Program
{
    public static void Main(string[] args)
    {
        try
        {
            Console.WriteLine("+--------------------------------------------+");
            Console.WriteLine("|  TG2026 - NORTHWIND COLLECTIVE             |");
            Console.WriteLine("|  Body.mod - We Break For Nobody            |");
            Console.WriteLine("+--------------------------------------------+");
            Console.WriteLine();

            string basePath = FindBasePath();
            Console.WriteLine($"[Init] Base path: {basePath}");
            Console.WriteLine($"[Init] Args: {string.Join(" ", args)}");

            // This is true whenever --screenshot appears. screenshotPath stays null if the flag is
            // the last argument.
            bool autoScreenshot = Array.Exists(args, a => a == "--screenshot");
            string screenshotPath = null;

            float startTime = 0;
            float captureAt = 3.0f;
            // Value flags need a following argument, so the loop stops one short and a flag given
            // last is ignored. A value that fails to parse sets the variable to 0, so
            // "--capture-at x" gives 0, not 3.
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == "--screenshot") screenshotPath = args[i + 1];
                if (args[i] == "--start") float.TryParse(args[i + 1], out startTime);
                if (args[i] == "--capture-at") float.TryParse(args[i + 1], out captureAt);
            }

            // Low res mode: --720p renders at 1280x720 internally
            bool lowRes = Array.Exists(args, a => a == "--720p" || a == "--lowres");
            // 4K mode: --4k renders at 3840x2160
            bool use4K = Array.Exists(args, a => a == "--4k" || a == "--4K");
            // Mute: --noaudio skips NAudio init (for headless/screenshot)
            bool noAudio = Array.Exists(args, a => a == "--noaudio" || a == "--mute");
            // Fullscreen: --fullscreen or -f opens windowed fullscreen
            bool fullscreen = Array.Exists(args, a => a == "--fullscreen" || a == "-f");
            // Record mode: --record renders every frame to PNG files for FFmpeg encoding
            bool recordMode = Array.Exists(args, a => a == "--record");
            // Duration and FFmpeg path for record mode
            float recordDuration = 0;
            string ffmpegPath = @"D:\ai\Wan2GP\ffmpeg_bins\ffmpeg.exe";
            string recordOutput = System.IO.Path.Combine(basePath, "recording");
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == "--record-duration") float.TryParse(args[i + 1], out recordDuration);
                if (args[i] == "--ffmpeg") ffmpegPath = args[i + 1];
                if (args[i] == "--record-output") recordOutput = args[i + 1];
            }

            Console.WriteLine($"[Init] Audio: {(noAudio ? "MUTED" : "ON")}");
            // The label prefers 4K when both --4k and --720p are given. Both flags are still
            // passed to the engine.
            Console.WriteLine($"[Init] Resolution: {(use4K ? "4K" : lowRes ? "720p" : "1080p")}");
            if (recordMode)
                Console.WriteLine($"[Init] Mode: OFFLINE RECORDING");

            using var engine = new DemoEngine(basePath, autoScreenshot, screenshotPath, startTime, captureAt, lowRes, noAudio, use4K, fullscreen,
                recordMode, recordDuration, ffmpegPath, recordOutput);
            engine.Run();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[FATAL] {ex.GetType().Name}: {ex.Message}");
            Console.WriteLine(ex.StackTrace);
        }
    }

    static string FindBasePath()
    {
        // AppContext.BaseDirectory is the most reliable way to find the exe location
        string baseDir = AppContext.BaseDirectory;

        // Check if assets are directly next to the exe
        if (System.IO.Directory.Exists(System.IO.Path.Combine(baseDir, "assets")))
            return baseDir;

        // Walk up from the exe looking for assets/
        string path = baseDir;
        // This checks the exe folder and up to 9 parents. Unlike the direct check above, both
        // assets/ and demo/ must exist here.
        for (int i = 0; i < 10; i++)
        {
            if (System.IO.Directory.Exists(System.IO.Path.Combine(path, "assets")) &&
                System.IO.Directory.Exists(System.IO.Path.Combine(path, "demo")))
                return path;
            var parent = System.IO.Directory.GetParent(path);
            if (parent == null) break;
            path = parent.FullName;
        }

        // Last resort: check current working directory
        string cwd = System.IO.Directory.GetCurrentDirectory();
        if (System.IO.Directory.Exists(System.IO.Path.Combine(cwd, "assets")))
            return cwd;

        // This is returned even when no assets/ folder was found anywhere.
        return baseDir; // fallback
    }
}
