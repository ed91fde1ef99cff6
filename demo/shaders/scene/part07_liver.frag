#version 330 core
// Part 07 liver factory: dark industrial gradient background; with uTextOnly 1 only the overlay lines, one at a time.
in vec2 vUV;
out vec4 FragColor;

uniform vec2 uResolution;
uniform float uSceneProgress;
uniform float uSceneTime;
uniform sampler2D uFontTexture;
uniform sampler2D uTextData;
uniform int uTextWidth;
uniform int uTextLines;
uniform int uTextOnly;

int charAt(int i, int line) { return int(texelFetch(uTextData, ivec2(i, line), 0).r * 255.0 + 0.5); }

// Glyph coverage of text row `line`, centred at c, characters h tall (screen units, y up).
float textLine(int line, vec2 p, vec2 c, float h)
{
    int n = 0;
    for (int i = 0; i < uTextWidth; i++) if (charAt(i, line) != 0) n = i + 1;
    float adv = h * 0.55;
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

void main()
{
    float aspect = uResolution.x / max(uResolution.y, 1.0);
    vec2 p = vec2(vUV.x * aspect, vUV.y);

    if (uTextOnly == 1)
    {
        if (uTextLines <= 0) discard;
        // Each line gets an equal slice of the part and fades in and out inside it.
        float slot = uSceneProgress * float(uTextLines);
        int line = min(int(slot), uTextLines - 1);
        float f = fract(slot);
        float fade = smoothstep(0.0, 0.12, f) * (1.0 - smoothstep(0.85, 1.0, f));
        float cov = textLine(line, p, vec2(aspect * 0.5, 0.14), 0.085);
        float shadow = textLine(line, p + vec2(-0.004, 0.004), vec2(aspect * 0.5, 0.14), 0.085);
        // Text over a dark drop shadow.
        float a = cov + (1.0 - cov) * shadow * 0.8;
        if (a * fade < 0.004) discard;
        FragColor = vec4(vec3(1.0, 0.85, 0.45) * cov / max(a, 0.001), a * fade);
        return;
    }

    // Dark industrial gradient with faint wall panel seams.
    vec3 col = mix(vec3(0.02, 0.025, 0.02), vec3(0.13, 0.14, 0.12), vUV.y);
    col *= 0.9 + 0.1 * step(0.03, fract(p.x * 4.0)) * step(0.03, fract(p.y * 3.0));
    col *= 1.0 - 0.4 * length(vUV - 0.5);
    FragColor = vec4(col, 1.0);
}
