/*
 * Reads the currently bound framebuffer as RGBA bytes, flips the rows into top-down order, and
 * writes them to a PNG file.
 */
using Silk.NET.OpenGL;
using StbImageWriteSharp;
using System;
using System.IO;

namespace PelvaLio.Engine;

/// <summary>
/// Captures the current OpenGL framebuffer to a PNG file.
/// </summary>
public static class ScreenCapture
{
    public static unsafe void SaveScreenshot(GL gl, uint width, uint height, string path)
    {
        // Read pixels from framebuffer (RGBA, bottom-up)
        byte[] pixels = new byte[width * height * 4];
        // Pinning the array gives ReadPixels a fixed address to write into.
        fixed (byte* ptr = pixels)
        {
            gl.ReadPixels(0, 0, width, height, PixelFormat.Rgba, PixelType.UnsignedByte, ptr);
        }

        // Flip vertically (OpenGL is bottom-up, PNG is top-down)
        int rowBytes = (int)width * 4;
        byte[] temp = new byte[rowBytes];
        // Rows are swapped in pairs. For a height of 5, rows 0↔4 and 1↔3 swap, and the middle row
        // 2 stays in place.
        for (int y = 0; y < height / 2; y++)
        {
            int topOffset = y * rowBytes;
            int bottomOffset = (int)((height - 1 - y) * rowBytes);
            Array.Copy(pixels, topOffset, temp, 0, rowBytes);
            Array.Copy(pixels, bottomOffset, pixels, topOffset, rowBytes);
            Array.Copy(temp, 0, pixels, bottomOffset, rowBytes);
        }

        // Any other extension is replaced, so shot.jpg becomes shot.png, and a name with no
        // extension gains .png.
        if (!path.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            path = Path.ChangeExtension(path, ".png");

        using var stream = File.Create(path);
        var writer = new ImageWriter();
        writer.WritePng(pixels, (int)width, (int)height, ColorComponents.RedGreenBlueAlpha, stream);
        Console.WriteLine($"[Screenshot] Saved {width}x{height} to {path}");
    }
}
