#version 330 core
// CRT look for the retro parts: barrel-curved screen, scanlines and a little bloom, faded by the transition.
in vec2 vUV;
out vec4 FragColor;

uniform sampler2D uTexture;
uniform float uScanlineIntensity;
uniform float uCurvature;
uniform float uBloomAmount;
uniform float uTransitionFactor;
uniform vec2 uResolution;

void main()
{
    // Barrel distortion: push the lookup outwards more the further it is from the centre.
    vec2 c = vUV - 0.5;
    vec2 uv = 0.5 + c * (1.0 + uCurvature * 4.0 * dot(c, c));
    if (uv.x < 0.0 || uv.x > 1.0 || uv.y < 0.0 || uv.y > 1.0)
    {
        FragColor = vec4(0.0, 0.0, 0.0, 1.0);
        return;
    }

    vec3 col = texture(uTexture, uv).rgb;

    // Bloom: a small ring of neighbouring samples added on top.
    vec2 px = 2.0 / max(uResolution, vec2(1.0));
    vec3 glow = vec3(0.0);
    for (int i = 0; i < 8; i++)
    {
        float a = float(i) * 0.785398;
        glow += texture(uTexture, uv + vec2(cos(a), sin(a)) * px * 1.5).rgb;
    }
    col += glow / 8.0 * uBloomAmount;

    // Scanlines: one dark line every two output rows.
    float lines = max(uResolution.y, 1.0) * 0.5;
    float scan = 0.5 + 0.5 * cos(uv.y * lines * 6.283185);
    col *= 1.0 - uScanlineIntensity * scan;

    FragColor = vec4(col * uTransitionFactor, 1.0);
}
