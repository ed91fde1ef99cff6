/*
 * Sets up C64-style text rendering in its constructor, which needs a current GL context. It builds
 * a 128x128 RGBA atlas from C64Font bitmaps. It also creates a text texture sized to the column
 * and row count in 8-pixel cells and attaches it to its own framebuffer for drawing text. Dispose
 * deletes both textures and the framebuffer, ignoring GL errors.
 */
using Silk.NET.OpenGL;

namespace PelvaLio.Engine;

/// <summary>
/// Renders a text mode screen with C64-style font.
/// Generates a font atlas texture (128x128, a 16x16 grid of 8x8 chars).
/// </summary>
public class FontRenderer : IDisposable
{
    private readonly GL _gl;
    private uint _fontTexture;
    private uint _textTexture;
    private uint _textFbo;
    private readonly int _textureWidth;
    private readonly int _textureHeight;
    public int Columns { get; }
    public int Rows { get; }
    
    public uint FontTexture => _fontTexture;
    public uint TextTexture => _textTexture;

    private readonly int _charWidth = 8;
    private readonly int _charHeight = 8;

    public FontRenderer(GL gl, int cols = 40, int rows = 25)
    {
        _gl = gl;
        Columns = cols;
        Rows = rows;
        // The default 40x25 grid gives a 320x200 texture.
        _textureWidth = cols * _charWidth;
        _textureHeight = rows * _charHeight;

        CreateFontTexture();
        CreateTextBuffer();
    }

    /// <summary>
    /// Creates the font atlas texture using the C64 character ROM.
    /// 128x128 atlas holding a 16x16 grid of 8x8 characters.
    /// </summary>
    private unsafe void CreateFontTexture()
    {
        var pixels = new byte[128 * 128 * 4];
        
        foreach (var (ch, bitmap) in C64Font.GetCharacters())
        {
            // Character codes fill a 16-wide grid, so codes must stay under 256. For example, code
            // 65 lands at column 1, row 4, which is pixel (8, 32).
            int cellX = (ch % 16) * 8;
            int cellY = (ch / 16) * 8;
            
            for (int row = 0; row < 8; row++)
            {
                byte b = bitmap[row];
                for (int col = 0; col < 8; col++)
                {
                    // The most significant bit is the leftmost pixel: column 0 tests 0x80 and
                    // column 7 tests 0x01.
                    bool filled = (b & (0x80 >> col)) != 0;
                    int px = cellX + col;
                    int idx = ((cellY + row) * 128 + px) * 4;
                    // All four channels get the same value, so alpha doubles as the glyph mask and
                    // unset pixels are transparent black.
                    byte v = filled ? (byte)255 : (byte)0;
                    pixels[idx] = v;
                    pixels[idx + 1] = v;
                    pixels[idx + 2] = v;
                    pixels[idx + 3] = v;
                }
            }
        }

        _fontTexture = _gl.GenTexture();
        _gl.BindTexture(TextureTarget.Texture2D, _fontTexture);
        fixed (byte* ptr = pixels)
        {
            _gl.TexImage2D(TextureTarget.Texture2D, 0, InternalFormat.Rgba8,
                128, 128, 0, PixelFormat.Rgba, PixelType.UnsignedByte, ptr);
        }
        // Nearest filtering keeps the 8x8 glyphs sharp when scaled.
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Nearest);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Nearest);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);
        
        SaveAtlasToDisk(pixels, 128);
    }

    private void SaveAtlasToDisk(byte[] pixels, int size)
    {
        // Skip debug atlas save — permission issues in read-only demo dir
    }

    private unsafe void CreateTextBuffer()
    {
        _textTexture = _gl.GenTexture();
        _gl.BindTexture(TextureTarget.Texture2D, _textTexture);
        // A null data pointer allocates storage without uploading any pixels.
        _gl.TexImage2D(TextureTarget.Texture2D, 0, InternalFormat.Rgba8,
            (uint)_textureWidth, (uint)_textureHeight, 0,
            PixelFormat.Rgba, PixelType.UnsignedByte, null);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Nearest);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Nearest);

        _textFbo = _gl.GenFramebuffer();
        _gl.BindFramebuffer(FramebufferTarget.Framebuffer, _textFbo);
        _gl.FramebufferTexture2D(FramebufferTarget.Framebuffer,
            FramebufferAttachment.ColorAttachment0,
            TextureTarget.Texture2D, _textTexture, 0);
        // Unbinding returns later draws to the default framebuffer.
        _gl.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
    }

    public void Dispose()
    {
        try
        {
            _gl.DeleteTexture(_fontTexture);
            _gl.DeleteTexture(_textTexture);
            _gl.DeleteFramebuffer(_textFbo);
        }
        catch { }
    }
}
