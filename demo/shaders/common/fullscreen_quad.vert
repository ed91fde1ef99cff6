#version 330 core
// Shared by every fullscreen pass: ShaderManager's quad puts position on 0 and uv on 1.
layout(location = 0) in vec2 aPosition;
layout(location = 1) in vec2 aUV;
out vec2 vUV;

void main()
{
    vUV = aUV;
    gl_Position = vec4(aPosition, 0.0, 1.0);
}
