#version 330 core
// Mesh surface: lit neutral or textured, plus disco tiles, mad circles, liquid floor, particle glow and reveal.
in vec3 vWorldPos;
in vec3 vModelPos;
in vec3 vNormal;
in vec3 vModelNormal;
in vec2 vUV;

uniform vec3 uLightDir;
uniform vec3 uCameraPos;
uniform int uHasTexture;
uniform sampler2D uMeshTexture;
uniform float uRevealY;
uniform int uRevealMode;
uniform int uDiscoBall;
uniform int uMadCircles;
uniform int uLiquidFloor;
uniform int uParticleGlow;
uniform vec3 uParticleTint;
uniform float uBass;
uniform float uTime;

out vec4 FragColor;

float hash(vec3 p) { return fract(sin(dot(p, vec3(12.9898, 78.233, 37.719))) * 43758.5453); }

void main()
{
    // Reveal mode 1: only what lies below uRevealY (model space) is shown.
    if (uRevealMode == 1 && vModelPos.y > uRevealY) discard;

    vec3 base = uHasTexture == 1 ? texture(uMeshTexture, vUV).rgb : vec3(0.82, 0.80, 0.77);

    if (uParticleGlow == 1)
    {
        vec3 tint = dot(uParticleTint, uParticleTint) > 0.0 ? uParticleTint : base * vec3(1.0, 0.9, 0.7);
        FragColor = vec4(tint * (1.4 + uBass * 0.6), 0.6);
        return;
    }

    vec3 L = dot(uLightDir, uLightDir) > 1e-6 ? normalize(uLightDir) : normalize(vec3(0.5, 1.0, 0.8));
    vec3 V = normalize(uCameraPos - vWorldPos);
    vec3 N = normalize(vNormal);
    if (dot(N, V) < 0.0) N = -N; // culling is off: light both sides
    float specPower = 32.0;
    float specAmount = 0.25;

    if (uDiscoBall == 1)
    {
        // Mirror tiles: one random facet tilt per cell, grout lines, twinkling highlights.
        vec3 cell = floor(vModelPos * 10.0);
        vec3 f = fract(vModelPos * 10.0);
        float h = hash(cell);
        N = normalize(N + (vec3(hash(cell + 1.7), hash(cell + 3.1), hash(cell + 5.3)) - 0.5) * 0.35);
        // Distance to the nearest tile border, ignoring the axis the surface faces along.
        vec3 e = min(f, 1.0 - f) + step(0.7, abs(vModelNormal));
        float edge = min(min(e.x, e.y), e.z);
        float grout = smoothstep(0.0, 0.08, edge);
        float twinkle = pow(max(sin(uTime * 6.0 + h * 40.0), 0.0), 60.0);
        base = vec3(0.62, 0.64, 0.68) * (0.7 + 0.3 * h) * mix(0.35, 1.0, grout) + twinkle * (1.0 + uBass);
        specPower = 80.0;
        specAmount = 1.2;
    }
    else if (uMadCircles == 1)
    {
        // Concentric coloured rings on the floor, pulsing with the bass.
        float r = length(vWorldPos.xz);
        float ring = smoothstep(0.35, 0.5, abs(fract(r * 2.0 - uTime * 0.8) - 0.5) * 2.0);
        ring = mix(ring, 0.55, smoothstep(0.1, 0.4, fwidth(r * 2.0))); // even out rings too fine to draw
        vec3 hue = 0.5 + 0.5 * cos(6.2832 * (r * 0.15 - uTime * 0.1 + vec3(0.0, 0.33, 0.67)));
        base = vec3(0.05) + hue * ring * (0.6 + uBass * 0.8);
    }
    else if (uLiquidFloor == 1)
    {
        // Rippling liquid: slope of a few moving waves tilts the normal.
        vec2 p = vWorldPos.xz;
        float r = length(p) + 0.001;
        vec2 g = (p / r) * cos(r * 5.0 - uTime * 2.0) * 0.5
               + vec2(cos(p.x * 3.0 + uTime * 1.3), 0.0) * 0.3
               + vec2(0.0, cos(p.y * 2.3 - uTime * 1.1)) * 0.3;
        N = normalize(N + vec3(-g.x, 0.0, -g.y) * 0.25);
        base = mix(vec3(0.10, 0.12, 0.04), vec3(0.16, 0.11, 0.05), 0.5 + 0.5 * sin(r * 5.0 - uTime * 2.0));
        specPower = 60.0;
        specAmount = 0.6;
    }

    float diff = max(dot(N, L), 0.0);
    float spec = pow(max(dot(N, normalize(L + V)), 0.0), specPower) * specAmount;
    vec3 col = base * (0.3 + 0.7 * diff) + vec3(spec);
    FragColor = vec4(col, 1.0);
}
