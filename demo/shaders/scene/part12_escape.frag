#version 330 core
// Part 12 escape: room wall gradient background, with the two escape lines shown during the intro (before progress 0.40).
in vec2 vUV;
out vec4 FragColor;

uniform vec2 uResolution;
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

void main()
{
    float aspect = uResolution.x / max(uResolution.y, 1.0);
    vec2 p = vec2(vUV.x * aspect, vUV.y);

    // Room wall: pale at the top, darker towards the floor, darker at the sides.
    vec3 col = mix(vec3(0.18, 0.16, 0.14), vec3(0.45, 0.42, 0.37), vUV.y);
    col *= 1.0 - 0.5 * pow(abs(vUV.x - 0.5) * 2.0, 2.0);

    // Intro: the two lines, the second after the first, gone by progress 0.40.
    if (uSceneProgress < 0.40)
    {
        for (int i = 0; i < min(uTextLines, 2); i++)
        {
            float fade = smoothstep(0.02 + 0.12 * float(i), 0.07 + 0.12 * float(i), uSceneProgress)
                       * (1.0 - smoothstep(0.34, 0.39, uSceneProgress));
            float cov = textLine(i, p, vec2(aspect * 0.5, 0.56 - 0.14 * float(i)), 0.11);
            col = mix(col, vec3(0.05, 0.04, 0.03), cov * fade);
        }
    }

    FragColor = vec4(col, 1.0);
}
