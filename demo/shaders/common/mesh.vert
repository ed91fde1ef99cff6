#version 330 core
// Mesh vertices: model/view/projection, pushed along the normal by uExplode, point size for point draws.
layout(location = 0) in vec3 aPosition;
layout(location = 1) in vec3 aNormal;
layout(location = 2) in vec2 aUV;

uniform mat4 uModel;
uniform mat4 uView;
uniform mat4 uProjection;
uniform float uExplode;

out vec3 vWorldPos;
out vec3 vModelPos;
out vec3 vNormal;
out vec3 vModelNormal;
out vec2 vUV;

void main()
{
    vec3 pos = aPosition + aNormal * uExplode;
    vec4 world = uModel * vec4(pos, 1.0);
    vWorldPos = world.xyz;
    vModelPos = aPosition;
    vNormal = mat3(transpose(inverse(uModel))) * aNormal;
    vModelNormal = aNormal;
    vUV = aUV;
    gl_PointSize = 2.0 + uExplode * 4.0;
    gl_Position = uProjection * uView * world;
}
