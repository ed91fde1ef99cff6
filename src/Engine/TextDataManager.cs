/*
 * Parses a JSON document once and turns string values from it into single-channel 8-bit OpenGL
 * textures that shaders read one character per texel. The JSON comes from a string, from a file,
 * or is an empty object when the file is missing. Keys are dot-paths into the JSON. GetTextTexture
 * makes a one-row texture, while GetMultiLineTexture and GetCreditsTexture make one row per line,
 * padded with zero bytes to the longest line. Textures and their lengths are cached in shared
 * dictionaries, with multi-line entries under a "multi:" prefix. CreatePackedTexture builds an
 * uncached texture from lines the caller supplies.
 */
using System.Linq;
using System.Text.Json;
using Silk.NET.OpenGL;

namespace PelvaLio.Engine;

/// <summary>
/// Manages text.json loading and exposes text content as OpenGL textures.
/// </summary>
public class TextDataManager : IDisposable
{
    private readonly GL _gl;
    /// <summary>
    /// Texture ids for every cached kind, keyed by the text key, by "multi:"+key, or by
    /// "credits_lines". The two length maps use the same keys.
    /// </summary>
    private readonly Dictionary<string, uint> _textTextures = new();
    private readonly Dictionary<string, int> _textLengths = new();
    private readonly Dictionary<string, int[]> _multiLineLengths = new();
    /// <summary>
    /// Root element used for all lookups. When the file is missing it is an empty object, so every
    /// text resolves to "", every array to no lines, and credits to no lines.
    /// </summary>
    private JsonElement _root;

    public TextDataManager(GL gl, string textJsonPathOrContent, bool fromString = false)
    {
        _gl = gl;
        if (fromString)
        {
            _root = JsonDocument.Parse(textJsonPathOrContent).RootElement;
            Console.WriteLine($"[TextData] Loaded text.json ({textJsonPathOrContent.Length} bytes)");
        }
        else if (File.Exists(textJsonPathOrContent))
        {
            var json = File.ReadAllText(textJsonPathOrContent);
            _root = JsonDocument.Parse(json).RootElement;
            Console.WriteLine($"[TextData] Loaded text.json ({json.Length} bytes)");
        }
        else
        {
            _root = JsonDocument.Parse("{}").RootElement;
        }
    }

    /// <summary>
    /// Get text as an OpenGL texture. Text is encoded as ASCII bytes (R channel = char code / 255).
    /// The Length uniform tells the shader how many characters to read.
    /// </summary>
    public uint GetTextTexture(string key, out int length)
    {
        if (_textTextures.TryGetValue(key, out var tex))
        {
            // The length cache is written together with the texture, so a cache hit always finds a
            // length.
            length = _textLengths[key];
            return tex;
        }

        var text = ResolveText(key);
        // A missing key gives an empty string, which still yields a one-texel texture, with a
        // length of 0.
        tex = CreateTextTexture(text);
        _textTextures[key] = tex;
        _textLengths[key] = text.Length;
        length = text.Length;
        return tex;
    }

    /// <summary>
    /// Get array text (e.g. credits lines) as a 2D texture.
    /// Row 0 = first line, row N-1 = last line. Columns = padded to max line length.
    /// </summary>
    public uint GetMultiLineTexture(string arrayKey, out int[] lineLengths)
    {
        // The prefix keeps array textures apart from single-text textures stored under the same
        // key.
        var cacheKey = "multi:" + arrayKey;
        if (_textTextures.TryGetValue(cacheKey, out var tex))
        {
            lineLengths = _multiLineLengths[cacheKey];
            return tex;
        }

        var lines = ResolveArray(arrayKey);
        tex = CreateMultiLineTexture(lines);
        _textTextures[cacheKey] = tex;
        // Lengths count UTF-16 chars, the same number of bytes CreateMultiLineTexture writes per
        // row. For example, lines "ab" and "cdef" give {2,4} and a 4x2 texture.
        _multiLineLengths[cacheKey] = lines.Select(l => l.Length).ToArray();
        lineLengths = _multiLineLengths[cacheKey];
        return tex;
    }

    /// <summary>
    /// Get credits as a 2D texture. Format: "Label     : value".
    /// Rows = credit lines. Labels are padded to 10 chars, columns padded to max line length.
    /// </summary>
    public uint GetCreditsTexture(out int[] lineLengths, out int lineCount)
    {
        var key = "credits_lines";
        if (_textTextures.TryGetValue(key, out var tex))
        {
            lineLengths = _multiLineLengths[key];
            lineCount = lineLengths.Length;
            return tex;
        }

        var lines = new List<string>();
        if (_root.TryGetProperty("credits", out var credits) && credits.TryGetProperty("lines", out var lineArray))
        {
            foreach (var line in lineArray.EnumerateArray())
            {
                // GetProperty throws if an entry lacks label or value; a JSON null becomes an
                // empty string.
                var label = line.GetProperty("label").GetString() ?? "";
                var value = line.GetProperty("value").GetString() ?? "";
                // Labels shorter than 10 chars are padded with spaces, so "Code" becomes "Code
                // : x". Longer labels are kept whole, which pushes the colon to the right.
                var padded = label.PadRight(10) + ": " + value;
                lines.Add(padded);
            }
        }

        // With no credits the texture is 1x1 and lineCount is 0.
        tex = CreateMultiLineTexture(lines.ToArray());
        _textTextures[key] = tex;
        _multiLineLengths[key] = lines.Select(l => l.Length).ToArray();
        lineLengths = _multiLineLengths[key];
        lineCount = lines.Count;
        return tex;
    }

    /// <summary>
    /// Get raw text content for a key. Supports dot-paths like "greetz.0" for array elements.
    /// </summary>
    public string GetText(string key) => ResolveText(key);

    /// <summary>
    /// Pack multiple text lines into a single texture for use as uText with start/end length uniforms.
    /// Each row is one text line, columns are padded to max line width.
    /// </summary>
    public uint CreatePackedTexture(string[] lines, out int[] lineLengths, out int maxWidth)
    {
        // maxWidth is the longest line, or 1 when there are no lines. If every line is empty it
        // stays 0, while the texture is still created 1 texel wide.
        maxWidth = lines.Length > 0 ? lines.Max(l => l.Length) : 1;
        lineLengths = lines.Select(l => l.Length).ToArray();
        return CreateMultiLineTexture(lines);
    }

    /// <summary>
    /// Walks the dot-path step by step: a numeric part indexes an array, and any other part reads
    /// an object property. For example, "greetz.0" takes the first element of greetz. A missing
    /// property or an index past the array's end returns an empty string.
    /// </summary>
    private string ResolveText(string key)
    {
        var parts = key.Split('.');
        var element = _root;
        foreach (var part in parts)
        {
            if (int.TryParse(part, out var index))
            {
                if (element.ValueKind == JsonValueKind.Array && index < element.GetArrayLength())
                    element = element[index];
                else
                    return "";
            }
            else
            {
                if (element.TryGetProperty(part, out var next))
                    element = next;
                else
                    return "";
            }
        }
        // A JSON null gives null from GetString, which becomes an empty string.
        return element.GetString() ?? "";
    }

    /// <summary>
    /// Unlike ResolveText, every part is read as a property name, so the path cannot index into
    /// arrays. The final value must be an array, and each element's string becomes one line, with
    /// null turned into "".
    /// </summary>
    private string[] ResolveArray(string key)
    {
        var parts = key.Split('.');
        var element = _root;
        foreach (var part in parts)
        {
            if (element.TryGetProperty(part, out var next))
                element = next;
            else
                return Array.Empty<string>();
        }
        if (element.ValueKind == JsonValueKind.Array)
            return element.EnumerateArray().Select(e => e.GetString() ?? "").ToArray();
        return Array.Empty<string>();
    }

    private unsafe uint CreateTextTexture(string text)
    {
        // Encode ASCII: each byte is a character code
        var len = Math.Max(text.Length, 1);
        var data = new byte[len];
        for (int i = 0; i < text.Length; i++)
            data[i] = (byte)text[i];

        var tex = _gl.GenTexture();
        _gl.BindTexture(TextureTarget.Texture2D, tex);
        // Rows are tightly packed single bytes, so unpack alignment is set to 1. This is global GL
        // state and stays set after the call.
        _gl.PixelStore(PixelStoreParameter.UnpackAlignment, 1);

        fixed (byte* ptr = data)
        {
            // GL_R8: single channel
            _gl.TexImage2D(TextureTarget.Texture2D, 0, InternalFormat.R8, (uint)len, 1, 0,
                PixelFormat.Red, PixelType.UnsignedByte, ptr);
        }

        // Nearest filtering returns each texel's exact char code, whereas linear filtering would
        // blend neighbouring codes into in-between values.
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.Nearest);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Nearest);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)GLEnum.ClampToEdge);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)GLEnum.ClampToEdge);

        return tex;
    }

    private unsafe uint CreateMultiLineTexture(string[] lines)
    {
        var maxWidth = lines.Length > 0 ? lines.Max(l => l.Length) : 1;
        maxWidth = Math.Max(maxWidth, 1);
        var height = Math.Max(lines.Length, 1);
        // Row-major layout, y*maxWidth+x. Cells past each line's length stay 0 as padding.
        var data = new byte[maxWidth * height];
        for (int y = 0; y < lines.Length; y++)
        {
            for (int x = 0; x < lines[y].Length; x++)
                data[y * maxWidth + x] = (byte)lines[y][x];
        }

        var tex = _gl.GenTexture();
        _gl.BindTexture(TextureTarget.Texture2D, tex);
        // With the default 4-byte alignment, a row 5 bytes wide would be read as 8 bytes, which
        // would skew every later row.
        _gl.PixelStore(PixelStoreParameter.UnpackAlignment, 1);

        fixed (byte* ptr = data)
        {
            _gl.TexImage2D(TextureTarget.Texture2D, 0, InternalFormat.R8, (uint)maxWidth, (uint)height, 0,
                PixelFormat.Red, PixelType.UnsignedByte, ptr);
        }

        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.Nearest);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Nearest);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)GLEnum.ClampToEdge);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)GLEnum.ClampToEdge);

        return tex;
    }

    public void Dispose()
    {
        // Deletes the textures of all three cached kinds. Textures from CreatePackedTexture are
        // not in the cache and are not deleted here.
        foreach (var tex in _textTextures.Values)
            _gl.DeleteTexture(tex);
        _textTextures.Clear();
    }
}
