#version 330 core
// Part 08 lungs: dark blue background; uSmokeOverlay 1 draws drifting smoke, uTextOnly 1 the overlay lines one at a time.
in vec2 vUV;
out vec4 FragColor;

uniform vec2 uResolution;
uniform float uTime;
uniform float uSceneProgress;
uniform sampler2D uFontTexture;
uniform sampler2D uTextData;
uniform int uTextWidth;
uniform int uTextLines;
uniform int uTextOnly;
uniform int uSmokeOverlay;

int charAt(int i, int line) { return int(texelFetch(uTextData, ivec2(i, line), 0).r * 255.0 + 0.5); }

// Glyph coverage of text row `line`, centred at c, characters h tall (screen units, y up).
float textLine(int line, vec2 p, vec2 c, float h)
{
    int n = 0;
    for (int i = 0; i < uTextWidth; i++) if (charAt(i, line) != 0) n = i + 1;
    float adv = h * 0.62;
    vec2 q = p - vec2(c.x - float(n) * adv * 0.5, c.y - h * 0.5);
    if (q.y < 0.0 || q.y > h) return 0.0;
    int i0 = int(floor(q.x / adv));
    float cov = 0.0;
    for (int k = i0 - 1; k <= i0 + 1; k++)
    {
        if (k < 0 || k >= n) continue;
        int ch = charAt(k, line);
        vec2 g = vec2((q.x - float(k) * adv + (h - adv) * 0.5) / h, 1.0 - q.y / h);
        if (ch > 32 && g.x >= 0.0 && g.x <= 1.0)
            cov = max(cov, texture(uFontTexture, (vec2(ch % 16, ch / 16) + g) / 16.0).a);
    }
    return cov;
}

float hash(vec2 p) { return fract(sin(dot(p, vec2(127.1, 311.7))) * 43758.5453); }
float noise(vec2 p)
{
    vec2 i = floor(p), f = fract(p);
    f = f * f * (3.0 - 2.0 * f);
    return mix(mix(hash(i), hash(i + vec2(1, 0)), f.x), mix(hash(i + vec2(0, 1)), hash(i + vec2(1, 1)), f.x), f.y);
}
float fbm(vec2 p) { return noise(p) * 0.5 + noise(p * 2.1) * 0.3 + noise(p * 4.3) * 0.2; }

void main()
{
    float aspect = uResolution.x / max(uResolution.y, 1.0);
    vec2 p = vec2(vUV.x * aspect, vUV.y);

    if (uSmokeOverlay == 1)
    {
        // Smoke drifting up and sideways, fading out as its pass ends at progress 0.42.
        float s = fbm(p * 2.5 + vec2(uTime * 0.1, -uTime * 0.25));
        s = smoothstep(0.35, 0.8, fbm(p * 1.5 + vec2(s * 1.5, -uTime * 0.15)));
        float a = s * 0.45 * (1.0 - smoothstep(0.32, 0.42, uSceneProgress));
        FragColor = vec4(vec3(0.6, 0.65, 0.7), a);
        return;
    }

    if (uTextOnly == 1)
    {
        if (uTextLines <= 0) discard;
        // Lines share the text's time window (progress 0.28 to 1), one at a time.
        float slot = clamp((uSceneProgress - 0.28) / 0.72, 0.0, 0.999) * float(uTextLines);
        int line = min(int(slot), uTextLines - 1);
        float f = fract(slot);
        float fade = smoothstep(0.0, 0.12, f) * (1.0 - smoothstep(0.88, 1.0, f));
        float cov = textLine(line, p, vec2(aspect * 0.5, 0.15), 0.11);
        float shadow = textLine(line, p + vec2(-0.004, 0.004), vec2(aspect * 0.5, 0.15), 0.11);
        float a = cov + (1.0 - cov) * shadow * 0.8;
        if (a * fade < 0.004) discard;
        FragColor = vec4(vec3(0.85, 0.95, 1.0) * cov / max(a, 0.001), a * fade);
        return;
    }

    // Dark blue background, a little lighter in the middle.
    vec3 col = mix(vec3(0.01, 0.02, 0.06), vec3(0.04, 0.08, 0.18), vUV.y);
    col += vec3(0.03, 0.06, 0.12) * (1.0 - smoothstep(0.0, 0.7, length(vUV - 0.5)));
    FragColor = vec4(col, 1.0);
}
