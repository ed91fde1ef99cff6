#version 330 core
// Part 10 nerve network: glowing branching fibres with travelling pulses on a dark background, plus the overlay lines one at a time.
in vec2 vUV;
out vec4 FragColor;

uniform vec2 uResolution;
uniform float uTime;
uniform float uBass;
uniform float uSceneProgress;
uniform sampler2D uFontTexture;
uniform sampler2D uTextData;
uniform int uTextWidth;
uniform int uTextLines;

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

// Glow of one fibre y = f(x) plus a pulse running along it from left to right.
vec3 fibre(vec2 p, float y, float slope, float seed, float fromX)
{
    if (p.x < fromX) return vec3(0.0);
    float d = abs(p.y - y) / sqrt(1.0 + slope * slope);
    float line = 0.0015 / (d + 0.0015);
    float px = fromX + fract(uTime * (0.15 + 0.1 * seed) + seed) * 2.2;
    float pulse = exp(-abs(p.x - px) * 18.0) * exp(-d * 80.0) * (2.0 + 2.0 * uBass);
    return vec3(0.25, 0.55, 1.0) * line * 0.5 + vec3(0.7, 0.9, 1.0) * pulse;
}

void main()
{
    float aspect = uResolution.x / max(uResolution.y, 1.0);
    vec2 p = vec2(vUV.x * aspect, vUV.y);
    vec3 col = vec3(0.01, 0.01, 0.03);

    for (int i = 0; i < 5; i++)
    {
        float s = float(i) * 0.37 + 0.11;
        float a = 3.0 + s * 2.0, ph = s * 7.0 + uTime * 0.3;
        // Main fibre across the screen, gently waving.
        float base = 0.12 + float(i) * 0.19;
        float y = base + 0.05 * sin(p.x * a + ph);
        float dy = 0.05 * a * cos(p.x * a + ph);
        col += fibre(p, y, dy, s, -0.2);
        // Two branches split off and curve away (one up, one down).
        for (int j = 0; j < 2; j++)
        {
            float sx = 0.3 + fract(s * 3.1 + float(j) * 0.45) * (aspect - 0.6);
            float k = (j == 0 ? 1.0 : -1.0) * (0.15 + 0.1 * s);
            float bx = max(p.x - sx, 0.0);
            col += fibre(p, y + k * bx * bx, dy + 2.0 * k * bx, s + float(j) + 0.5, sx) * 0.7;
        }
    }

    // Overlay lines, one at a time across the part.
    if (uTextLines > 0)
    {
        float slot = uSceneProgress * float(uTextLines);
        int line = min(int(slot), uTextLines - 1);
        float f = fract(slot);
        float fade = smoothstep(0.0, 0.1, f) * (1.0 - smoothstep(0.88, 1.0, f));
        float cov = textLine(line, p, vec2(aspect * 0.5, 0.5), 0.12) * fade;
        col = mix(col, vec3(1.0), cov);
    }

    FragColor = vec4(col, 1.0);
}
