using System.Numerics;
using Silk.NET.OpenGL;

namespace PelvaLio.Engine;

/// <summary>
/// Uploads System.Numerics matrices to the program the caller has bound.
/// </summary>
public static class MatrixHelper
{
    public static unsafe void SetMatrix(GL gl, uint program, string name, Matrix4x4 m)
    {
        int loc = gl.GetUniformLocation(program, name);
        if (loc < 0) return;
        // Row-vector storage read column-major is the transpose GLSL's column vectors expect, so
        // no transpose is asked for.
        gl.UniformMatrix4(loc, 1, false, (float*)&m);
    }
}
