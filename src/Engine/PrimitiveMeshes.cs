using System.Numerics;
using Silk.NET.OpenGL;

namespace PelvaLio.Engine;

/// <summary>
/// Factory for creating primitive mesh geometry at runtime.
/// </summary>
public static class PrimitiveMeshes
{
    /// <summary>
    /// Create a unit cube with normals and texcoords.
    /// 36 vertices (6 faces × 2 triangles × 3 verts), no index buffer.
    /// </summary>
    public static MeshData CreateCube(GL gl)
    {
        // Position(3) + Normal(3) + TexCoord(2) = 8 floats per vertex
        // 6 faces, each face 2 triangles = 6 vertices per face
        float[] verts = new float[]
        {
            // Front face (z = 1)
            -1,-1, 1,  0, 0, 1,  0, 0,
             1,-1, 1,  0, 0, 1,  1, 0,
             1, 1, 1,  0, 0, 1,  1, 1,
            -1,-1, 1,  0, 0, 1,  0, 0,
             1, 1, 1,  0, 0, 1,  1, 1,
            -1, 1, 1,  0, 0, 1,  0, 1,

            // Back face (z = -1)
             1,-1,-1,  0, 0,-1,  0, 0,
            -1,-1,-1,  0, 0,-1,  1, 0,
            -1, 1,-1,  0, 0,-1,  1, 1,
             1,-1,-1,  0, 0,-1,  0, 0,
            -1, 1,-1,  0, 0,-1,  1, 1,
             1, 1,-1,  0, 0,-1,  0, 1,

            // Right face (x = 1)
             1,-1, 1,  1, 0, 0,  0, 0,
             1,-1,-1,  1, 0, 0,  1, 0,
             1, 1,-1,  1, 0, 0,  1, 1,
             1,-1, 1,  1, 0, 0,  0, 0,
             1, 1,-1,  1, 0, 0,  1, 1,
             1, 1, 1,  1, 0, 0,  0, 1,

            // Left face (x = -1)
            -1,-1,-1, -1, 0, 0,  0, 0,
            -1,-1, 1, -1, 0, 0,  1, 0,
            -1, 1, 1, -1, 0, 0,  1, 1,
            -1,-1,-1, -1, 0, 0,  0, 0,
            -1, 1, 1, -1, 0, 0,  1, 1,
            -1, 1,-1, -1, 0, 0,  0, 1,

            // Top face (y = 1)
            -1, 1, 1,  0, 1, 0,  0, 0,
             1, 1, 1,  0, 1, 0,  1, 0,
             1, 1,-1,  0, 1, 0,  1, 1,
            -1, 1, 1,  0, 1, 0,  0, 0,
             1, 1,-1,  0, 1, 0,  1, 1,
            -1, 1,-1,  0, 1, 0,  0, 1,

            // Bottom face (y = -1)
            -1,-1,-1,  0,-1, 0,  0, 0,
             1,-1,-1,  0,-1, 0,  1, 0,
             1,-1, 1,  0,-1, 0,  1, 1,
            -1,-1,-1,  0,-1, 0,  0, 0,
             1,-1, 1,  0,-1, 0,  1, 1,
            -1,-1, 1,  0,-1, 0,  0, 1,
        };

        // 32 bytes is 8 floats of 4 bytes each. Every mesh in this class uses the same
        // Position/Normal/TexCoord layout.
        return new MeshData(gl, verts, 32);
    }

    /// <summary>
    /// Create a wireframe-style cube (thin cylinder edges would be ideal,
    /// but we use thin quads/boxes for each edge for a solid OpenGL approach).
    /// </summary>
    public static MeshData CreateWireframeCube(GL gl, float thickness = 0.03f)
    {
        // Build as 12 thin box edges forming a cube outline
        var verts = new List<float>();

        // Wireframe vertices keep the full 8-float layout with a zero UV, so they share the stride
        // of the other meshes.
        void AddVert(Vector3 p, Vector3 n)
        {
            verts.Add(p.X); verts.Add(p.Y); verts.Add(p.Z);
            verts.Add(n.X); verts.Add(n.Y); verts.Add(n.Z);
            verts.Add(0); verts.Add(0); // no UV for wireframe
        }
        
        // Edges run from -1 to 1, matching the extent of CreateCube.
        float s = 1.0f;
        float t = thickness;
        // 12 edges of a cube, each as a thin box
        var edges = new (Vector3 a, Vector3 b)[]
        {
            // Edges along X
            (new(-s,-s,-s), new(s,-s,-s)), (new(-s,s,-s), new(s,s,-s)),
            (new(-s,-s,s), new(s,-s,s)), (new(-s,s,s), new(s,s,s)),
            // Vertical edges
            (new(-s,-s,-s), new(-s,s,-s)), (new(s,-s,-s), new(s,s,-s)),
            (new(-s,-s,s), new(-s,s,s)), (new(s,-s,s), new(s,s,s)),
            // Edges along Z
            (new(-s,-s,-s), new(-s,-s,s)), (new(s,-s,-s), new(s,-s,s)),
            (new(-s,s,-s), new(-s,s,s)), (new(s,s,-s), new(s,s,s)),
        };

        // 12 edges × 4 sides × 6 vertices gives 288 vertices. The boxes have no end caps and stop
        // exactly at the corners.
        foreach (var (a, b) in edges)
        {
            // Direction along edge
            Vector3 dir = Vector3.Normalize(b - a);
            // Perpendicular axes
            Vector3 up = MathF.Abs(dir.Y) < 0.9f ? Vector3.UnitY : Vector3.UnitX;
            Vector3 ax1 = Vector3.Normalize(Vector3.Cross(dir, up));
            // ax1 and ax2 are unit length and perpendicular to dir and to each other, so the
            // cross-section is a square of side 2·thickness.
            Vector3 ax2 = Vector3.Cross(ax1, dir);

            // 4 corners of the edge quad (cross-section of the thin cylinder)
            var crossOffsets = new Vector3[]
            {
                ax1 * t + ax2 * t,
                ax1 * t - ax2 * t,
                -ax1 * t - ax2 * t,
                -ax1 * t + ax2 * t,
            };

            // 4 quads around the edge (8 triangles)
            for (int i = 0; i < 4; i++)
            {
                Vector3 c0 = crossOffsets[i];
                Vector3 c1 = crossOffsets[(i + 1) % 4];
                // c0 + c1 bisects two adjacent corners and points out of that side. For example,
                // (ax1·t + ax2·t) + (ax1·t − ax2·t) = 2t·ax1, which normalizes to ax1.
                Vector3 n = Vector3.Normalize(c0 + c1);

                // Triangle 1
                AddVert(a + c0, n);
                AddVert(b + c0, n);
                AddVert(b + c1, n);
                // Triangle 2
                AddVert(a + c0, n);
                AddVert(b + c1, n);
                AddVert(a + c1, n);
            }
        }

        return new MeshData(gl, verts.ToArray(), 32);
    }

    /// <summary>
    /// Create a quad (for image frames): 6 verts, no index buffer.
    /// </summary>
    public static MeshData CreateQuad(GL gl, float size = 1f)
    {
        // size is the half-extent, so size 1 gives a 2×2 quad.
        float h = size;
        float[] verts = new float[]
        {
            // Position(3) + Normal(3) + TexCoord(2)
            -h, -h, 0,   0, 0, 1,   0, 0,
             h, -h, 0,   0, 0, 1,   1, 0,
             h,  h, 0,   0, 0, 1,   1, 1,
            -h, -h, 0,   0, 0, 1,   0, 0,
             h,  h, 0,   0, 0, 1,   1, 1,
            -h,  h, 0,   0, 0, 1,   0, 1,
        };
        return new MeshData(gl, verts, 32);
    }

    /// <summary>
    /// Create a UV sphere.
    /// </summary>
    public static MeshData CreateSphere(GL gl, int segments = 16, int rings = 12)
    {
        var vertices = new List<float>();
        var indices = new List<uint>();

        // The bounds are inclusive, so the seam column and the pole rows are duplicated and s and
        // t reach 1 without wrapping. The defaults give 17 × 13 = 221 vertices.
        for (int y = 0; y <= rings; y++)
        {
            float t = (float)y / rings;
            float phi = t * MathF.PI;
            for (int x = 0; x <= segments; x++)
            {
                float s = (float)x / segments;
                float theta = s * MathF.PI * 2;

                float cx = MathF.Cos(theta) * MathF.Sin(phi);
                // t = 0 is the top pole (y = 1) and t = 1 is the bottom pole (y = -1).
                float cy = MathF.Cos(phi);
                float cz = MathF.Sin(theta) * MathF.Sin(phi);

                vertices.Add(cx); vertices.Add(cy); vertices.Add(cz);
                // On a unit sphere the position doubles as the normal.
                vertices.Add(cx); vertices.Add(cy); vertices.Add(cz);
                vertices.Add(s); vertices.Add(t);
            }
        }

        for (int y = 0; y < rings; y++)
        {
            for (int x = 0; x < segments; x++)
            {
                // a is the vertex at (x, y) and b is the one in the next ring. Each cell adds 6
                // indices, so 16 × 12 gives 1152 indices.
                uint a = (uint)(y * (segments + 1) + x);
                uint b = a + (uint)(segments + 1);
                indices.Add(a); indices.Add(b); indices.Add(a + 1);
                indices.Add(b); indices.Add(b + 1); indices.Add(a + 1);
            }
        }

        return new MeshData(gl, vertices.ToArray(), 32, indices.ToArray());
    }
}
