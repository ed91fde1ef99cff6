using System.Reflection;

namespace PelvaLio.Engine;

/// <summary>
/// Resource loader that reads from disk first, then falls back to embedded resources.
/// </summary>
public class ResourceLoader
{
    private readonly Assembly _assembly;
    private readonly string _basePath;
    private readonly HashSet<string> _embeddedNames;
    private readonly Dictionary<string, string> _manifestMap; // normalized path -> original manifest name

    /// <summary>True if the binary has embedded resources (standalone EXE).</summary>
    public bool HasEmbeddedResources { get; }

    public ResourceLoader(string basePath)
    {
        _basePath = basePath;
        _assembly = Assembly.GetExecutingAssembly();
        // Both sets ignore case, so "Assets/X.png" and "assets/x.png" resolve to the same
        // resource.
        _embeddedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        _manifestMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Build map from normalized (forward-slash) path to original manifest name
        foreach (var name in _assembly.GetManifestResourceNames())
        {
            // Lookups use forward slashes. The map keeps the original name, because the manifest
            // stream is requested by that exact name.
            string normalized = name.Replace('\\', '/');
            _embeddedNames.Add(normalized);
            _manifestMap[normalized] = name;
        }

        // This is a count heuristic: more than 10 embedded names counts as a bundled build, and 10
        // or fewer reports false.
        HasEmbeddedResources = _embeddedNames.Count > 10; // Main demo bundles many assets
    }

    /// <summary>
    /// Get a stream for a resource by virtual path.
    /// Checks disk first, then embedded. Returns null if not found.
    /// </summary>
    public Stream GetStream(string path)
    {
        // Try disk first (allows override/debug of embedded assets)
        string diskPath = FindOnDisk(path);
        if (diskPath != null)
            return File.OpenRead(diskPath);

        // Try embedded
        return TryEmbedded(path);
    }

    /// <summary>Get a string (text file like shader source) by virtual path.</summary>
    public string GetString(string path)
    {
        using var stream = GetStream(path);
        // Null means the path was found neither on disk nor embedded, and GetBytes behaves the
        // same way.
        if (stream == null) return null;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>Get raw bytes by virtual path.</summary>
    public byte[] GetBytes(string path)
    {
        using var stream = GetStream(path);
        if (stream == null) return null;
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>Check if a resource exists (embedded or on disk).</summary>
    public bool Exists(string path)
    {
        return FindOnDisk(path) != null || TryFindEmbeddedName(path) != null;
    }

    /// <summary>For libraries that need a file path (NAudio), extract to temp if embedded.</summary>
    public string GetFilePath(string path)
    {
        string diskPath = FindOnDisk(path);
        if (diskPath != null) return diskPath;

        // Extract embedded to temp file
        var stream = TryEmbedded(path);
        if (stream == null) return null;

        string tempDir = Path.Combine(Path.GetTempPath(), "tg2026_assets");
        Directory.CreateDirectory(tempDir);
        // Only the file name is kept, so two paths with the same name in different folders map to
        // one temp file. An existing temp file is overwritten.
        string tempPath = Path.Combine(tempDir, Path.GetFileName(path));

        using (stream)
        using (var fs = File.Create(tempPath))
            stream.CopyTo(fs);

        return tempPath;
    }

    /// <summary>List all embedded resources matching a prefix.</summary>
    public string[] ListEmbedded(string prefix)
    {
        // The prefix is matched against the forward-slash names, ignoring case.
        return _embeddedNames.Where(n => n.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToArray();
    }

    // --- Internal ---

    Stream TryEmbedded(string path)
    {
        string normalized = TryFindEmbeddedName(path);
        if (normalized == null) return null;

        // Get the original manifest name (preserves backslashes for .NET resource lookup)
        string resourceName = _manifestMap.TryGetValue(normalized, out string orig) ? orig : normalized;
        return _assembly.GetManifestResourceStream(resourceName);
    }

    string TryFindEmbeddedName(string path)
    {
        // Candidates are tried in this order: exact, assets/, shaders/. The first hit wins. Unlike
        // the disk search, there is no demo/ candidate.
        string normalized = path.Replace('\\', '/');

        // Direct match
        if (_embeddedNames.Contains(normalized)) return normalized;

        // Try with assets/ prefix
        string withAssets = $"assets/{normalized}";
        if (_embeddedNames.Contains(withAssets)) return withAssets;

        // Try with shaders/ prefix
        string withShaders = $"shaders/{normalized}";
        if (_embeddedNames.Contains(withShaders)) return withShaders;

        return null;
    }

    string FindOnDisk(string path)
    {
        // Disk candidates are tried in this order: base, assets/, demo/, shaders/. The first
        // existing file wins.
        string normalized = path.Replace('\\', '/');

        // Build candidate list:
        // relative:     common/quad.vert
        // with assets:  assets/common/quad.vert
        // with demo:    demo/common/quad.vert
        // with shaders: shaders/common/quad.vert

        string candidate = Path.Combine(_basePath, normalized);
        if (File.Exists(candidate)) return candidate;

        candidate = Path.Combine(_basePath, "assets", normalized);
        if (File.Exists(candidate)) return candidate;

        candidate = Path.Combine(_basePath, "demo", normalized);
        if (File.Exists(candidate)) return candidate;

        // For shaders, check shaders/
        candidate = Path.Combine(_basePath, "shaders", normalized);
        if (File.Exists(candidate)) return candidate;

        return null;
    }
}
