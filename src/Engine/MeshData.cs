using Silk.NET.OpenGL;

namespace PelvaLio.Engine;

/// <summary>
/// A VAO with interleaved position (3), normal (3) and uv (2) floats, optionally indexed.
/// </summary>
public class MeshData : IDisposable
{
    private readonly GL _gl;
    private readonly uint _vao;
    private readonly uint _vbo;
    private readonly uint _ebo;
    private readonly uint _vertexCount;
    private readonly uint _indexCount;

    public unsafe MeshData(GL gl, float[] vertices, int strideBytes, uint[]? indices = null)
    {
        _gl = gl;
        _vertexCount = (uint)(vertices.Length * sizeof(float) / strideBytes);
        _vao = gl.GenVertexArray();
        gl.BindVertexArray(_vao);

        _vbo = gl.GenBuffer();
        gl.BindBuffer(BufferTargetARB.ArrayBuffer, _vbo);
        fixed (float* ptr = vertices)
            gl.BufferData(BufferTargetARB.ArrayBuffer, (nuint)(vertices.Length * sizeof(float)), ptr, BufferUsageARB.StaticDraw);

        if (indices is { Length: > 0 })
        {
            _indexCount = (uint)indices.Length;
            _ebo = gl.GenBuffer();
            gl.BindBuffer(BufferTargetARB.ElementArrayBuffer, _ebo);
            fixed (uint* ptr = indices)
                gl.BufferData(BufferTargetARB.ElementArrayBuffer, (nuint)(indices.Length * sizeof(uint)), ptr, BufferUsageARB.StaticDraw);
        }

        gl.EnableVertexAttribArray(0);
        gl.VertexAttribPointer(0, 3, VertexAttribPointerType.Float, false, (uint)strideBytes, (void*)0);
        gl.EnableVertexAttribArray(1);
        gl.VertexAttribPointer(1, 3, VertexAttribPointerType.Float, false, (uint)strideBytes, (void*)(3 * sizeof(float)));
        gl.EnableVertexAttribArray(2);
        gl.VertexAttribPointer(2, 2, VertexAttribPointerType.Float, false, (uint)strideBytes, (void*)(6 * sizeof(float)));

        // The EBO binding is VAO state, so the VAO is unbound before anything else.
        gl.BindVertexArray(0);
    }

    /// <summary>
    /// positionsOnly and transparent draw the vertices as points (the particle look); transparent
    /// also blends that draw. The scenes bind their own textures, so useTextures binds nothing.
    /// </summary>
    public unsafe void Draw(GL gl, bool positionsOnly = false, bool transparent = false, bool useTextures = false)
    {
        gl.BindVertexArray(_vao);
        if (positionsOnly || transparent)
        {
            bool blendWasOn = gl.IsEnabled(EnableCap.Blend);
            if (transparent) gl.Enable(EnableCap.Blend);
            gl.DrawArrays(PrimitiveType.Points, 0, _vertexCount);
            if (transparent && !blendWasOn) gl.Disable(EnableCap.Blend);
        }
        else if (_indexCount > 0)
            gl.DrawElements(PrimitiveType.Triangles, _indexCount, DrawElementsType.UnsignedInt, null);
        else
            gl.DrawArrays(PrimitiveType.Triangles, 0, _vertexCount);
        gl.BindVertexArray(0);
    }

    public void Dispose()
    {
        _gl.DeleteVertexArray(_vao);
        _gl.DeleteBuffer(_vbo);
        if (_ebo != 0) _gl.DeleteBuffer(_ebo);
    }
}
