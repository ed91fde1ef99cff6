#version 330 core
// Copies the finished scene to the screen, faded by the transition factor.
in vec2 vUV;
out vec4 FragColor;

uniform sampler2D uTexture;
uniform float uTransitionFactor;

void main()
{
    FragColor = vec4(texture(uTexture, vUV).rgb * uTransitionFactor, 1.0);
}
