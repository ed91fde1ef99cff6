/*
 * Wraps an off-screen framebuffer that has a linear-filtered RGBA16F colour texture and a 24-bit
 * depth renderbuffer of one fixed size. The constructor builds everything at once and throws if
 * the framebuffer is incomplete. Bind sends drawing into it with a matching viewport, and Unbind
 * returns drawing to the screen. BindTexture exposes the colour result so a later pass can sample
 * it.
 */
using Silk.NET.OpenGL;

namespace PelvaLio.Engine;

/// <summary>
/// FBO (Framebuffer Object) wrapper for off-screen rendering.
/// </summary>
public class RenderTarget : IDisposable
{
    private readonly GL _gl;

    public uint Fbo { get; private set; }
    public uint ColorTexture { get; private set; }
    public uint DepthRenderbuffer { get; private set; }
    /// <summary>
    /// Width and Height are set only in the constructor. A different size needs a new target.
    /// </summary>
    public uint Width { get; private set; }
    public uint Height { get; private set; }

    public RenderTarget(GL gl, uint width, uint height)
    {
        _gl = gl;
        Width = width;
        Height = height;
        Create();
    }

    unsafe void Create()
    {
        Fbo = _gl.GenFramebuffer();
        _gl.BindFramebuffer(FramebufferTarget.Framebuffer, Fbo);

        // Color texture
        ColorTexture = _gl.GenTexture();
        _gl.BindTexture(TextureTarget.Texture2D, ColorTexture);
        // Half-float storage keeps colour values above 1.0 instead of clamping them. The null
        // pointer allocates the texture without uploading any pixels.
        _gl.TexImage2D(TextureTarget.Texture2D, 0, InternalFormat.Rgba16f,
            Width, Height, 0, PixelFormat.Rgba, PixelType.Float, null);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.Linear);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Linear);
        // Clamping keeps linear filtering at the borders from blending in texels from the opposite
        // edge.
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)GLEnum.ClampToEdge);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)GLEnum.ClampToEdge);
        _gl.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0,
            TextureTarget.Texture2D, ColorTexture, 0);

        // Depth renderbuffer
        DepthRenderbuffer = _gl.GenRenderbuffer();
        _gl.BindRenderbuffer(RenderbufferTarget.Renderbuffer, DepthRenderbuffer);
        _gl.RenderbufferStorage(RenderbufferTarget.Renderbuffer, InternalFormat.DepthComponent24,
            Width, Height);
        _gl.FramebufferRenderbuffer(FramebufferTarget.Framebuffer, FramebufferAttachment.DepthAttachment,
            RenderbufferTarget.Renderbuffer, DepthRenderbuffer);

        // Completeness is checked while this FBO is still bound, after both attachments are in
        // place.
        var status = _gl.CheckFramebufferStatus(FramebufferTarget.Framebuffer);
        if (status != GLEnum.FramebufferComplete)
            throw new Exception($"Framebuffer incomplete: {status}");

        // Rebinding 0 keeps the act of creating a target from redirecting later drawing away from
        // the screen.
        _gl.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
    }

    public void Bind()
    {
        _gl.BindFramebuffer(FramebufferTarget.Framebuffer, Fbo);
        // The viewport is set to the target size, because a viewport left at screen size would
        // draw past or short of this texture.
        _gl.Viewport(0, 0, Width, Height);
    }

    public void Unbind(uint screenWidth, uint screenHeight)
    {
        _gl.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
        _gl.Viewport(0, 0, screenWidth, screenHeight);
    }

    public void BindTexture(uint unit = 0)
    {
        // Texture unit enums are consecutive, so unit 2 selects Texture0 + 2, which is Texture2.
        _gl.ActiveTexture(TextureUnit.Texture0 + (int)unit);
        _gl.BindTexture(TextureTarget.Texture2D, ColorTexture);
    }

    public void Dispose()
    {
        _gl.DeleteFramebuffer(Fbo);
        _gl.DeleteTexture(ColorTexture);
        _gl.DeleteRenderbuffer(DepthRenderbuffer);
    }
}
