#version 330 core
// Part 11 mouth ascent: dark red mouth background, the egg picture rising up the screen, and the two text lines.
in vec2 vUV;
out vec4 FragColor;

uniform vec2 uResolution;
uniform float uSceneTime;
uniform float uSceneProgress;
uniform sampler2D uEggTexture;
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

void main()
{
    float aspect = uResolution.x / max(uResolution.y, 1.0);
    vec2 p = vec2(vUV.x * aspect, vUV.y);

    // Mouth: dark throat in the middle, red flesh towards the edges, soft ridges sliding down.
    float r = length((vUV - 0.5) * vec2(1.0, 1.4));
    vec3 col = mix(vec3(0.05, 0.0, 0.01), vec3(0.5, 0.07, 0.09), smoothstep(0.1, 0.75, r));
    col *= 0.85 + 0.15 * sin(vUV.y * 30.0 + uSceneTime * 3.0);

    // Egg rising from below the screen to above it over the part, aspect kept.
    vec2 ts = vec2(max(textureSize(uEggTexture, 0), ivec2(1)));
    vec2 box = vec2(0.4 * ts.x / ts.y, 0.4);
    vec2 centre = vec2(aspect * 0.5, mix(-0.25, 1.25, uSceneProgress));
    vec2 uv = (p - centre) / box + 0.5;
    if (all(greaterThanEqual(uv, vec2(0.0))) && all(lessThanEqual(uv, vec2(1.0))))
    {
        vec4 egg = texture(uEggTexture, vec2(uv.x, 1.0 - uv.y));
        col = mix(col, egg.rgb, egg.a);
    }

    // The two lines near the bottom, the second following the first.
    for (int i = 0; i < min(uTextLines, 2); i++)
    {
        float fade = smoothstep(0.1 + 0.15 * float(i), 0.2 + 0.15 * float(i), uSceneProgress)
                   * (1.0 - smoothstep(0.9, 0.98, uSceneProgress));
        vec2 c = vec2(aspect * 0.5, 0.2 - 0.1 * float(i));
        float shadow = textLine(i, p + vec2(-0.004, 0.004), c, 0.08);
        float cov = textLine(i, p, c, 0.08);
        col = mix(col, vec3(0.0), shadow * 0.8 * fade);
        col = mix(col, vec3(1.0, 0.92, 0.8), cov * fade);
    }

    FragColor = vec4(col, 1.0);
}
