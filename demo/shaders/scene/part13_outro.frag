#version 330 core
// Part 13 outro: logo and five title lines, then the credits rolling up, then the greetings scrolling along the bottom.
in vec2 vUV;
out vec4 FragColor;

uniform vec2 uResolution;
uniform float uSceneProgress;
uniform sampler2D uLogoTexture;
uniform sampler2D uFontTexture;
uniform sampler2D uTextData;
uniform int uTextWidth;
uniform int uTextLines;
uniform sampler2D uCreditsData;
uniform int uCreditsWidth;
uniform int uCreditsLines;
uniform sampler2D uGreetingsData;
uniform int uGreetingsWidth;

const float ADV = 0.58; // character advance, as a fraction of the character height

int charAt(sampler2D d, int i, int line) { return int(texelFetch(d, ivec2(i, line), 0).r * 255.0 + 0.5); }

int lineLength(sampler2D d, int width, int line)
{
    int n = 0;
    for (int i = 0; i < width; i++) if (charAt(d, i, line) != 0) n = i + 1;
    return n;
}

// Glyph coverage of the first n chars of row `line`, left edge x0, vertical centre y, characters h tall.
float textRow(sampler2D d, int n, int line, vec2 p, float x0, float y, float h)
{
    float adv = h * ADV;
    vec2 q = p - vec2(x0, y - h * 0.5);
    if (q.y < 0.0 || q.y > h) return 0.0;
    int i0 = int(floor(q.x / adv));
    float cov = 0.0;
    for (int k = i0 - 1; k <= i0 + 1; k++)
    {
        if (k < 0 || k >= n) continue;
        int ch = charAt(d, k, line);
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
    float t = uSceneProgress;
    vec3 col = mix(vec3(0.0), vec3(0.03, 0.03, 0.06), vUV.y);

    // 1) Title card (0 - 0.32): logo on top, the five lines below it.
    float title = smoothstep(0.0, 0.04, t) * (1.0 - smoothstep(0.28, 0.32, t));
    if (title > 0.0)
    {
        vec2 ts = vec2(max(textureSize(uLogoTexture, 0), ivec2(1)));
        vec2 box = vec2(0.36 * ts.x / ts.y, 0.36);
        vec2 uv = (p - vec2(aspect * 0.5, 0.74)) / box + 0.5;
        if (all(greaterThanEqual(uv, vec2(0.0))) && all(lessThanEqual(uv, vec2(1.0))))
        {
            vec4 logo = texture(uLogoTexture, vec2(uv.x, 1.0 - uv.y));
            col = mix(col, logo.rgb, logo.a * title);
        }
        for (int i = 0; i < uTextLines; i++)
        {
            float h = i == 0 ? 0.085 : 0.05;
            float y = i == 0 ? 0.47 : 0.43 - 0.07 * float(i);
            if (abs(p.y - y) > h) continue;
            int n = lineLength(uTextData, uTextWidth, i);
            float cov = textRow(uTextData, n, i, p, aspect * 0.5 - float(n) * h * ADV * 0.5, y, h);
            col = mix(col, i == 0 ? vec3(1.0, 0.85, 0.4) : vec3(0.9), cov * title);
        }
    }

    // 2) Credits (0.32 - 0.72): the block rolls up from below the screen until it has left the top.
    float s = clamp((t - 0.32) / 0.40, 0.0, 1.0);
    if (s > 0.0 && s < 1.0 && uCreditsLines > 0)
    {
        float h = 0.055, spacing = 0.085;
        float x0 = aspect * 0.5 - float(uCreditsWidth) * h * ADV * 0.5;
        float top = -0.05 + s * (1.1 + float(uCreditsLines) * spacing);
        int k = int(floor((top - p.y) / spacing + 0.5));
        if (k >= 0 && k < uCreditsLines)
        {
            float cov = textRow(uCreditsData, uCreditsWidth, k, p, x0, top - float(k) * spacing, h);
            col = mix(col, vec3(0.85, 0.9, 1.0), cov);
        }
    }

    // 3) Greetings (0.5 - 1.0, once the credits have cleared the bottom): one line scrolling right to left across the bottom.
    float g = clamp((t - 0.5) / 0.5, 0.0, 1.0);
    if (uGreetingsWidth > 0 && g > 0.0)
    {
        float h = 0.07;
        float x0 = aspect - g * (aspect + float(uGreetingsWidth) * h * ADV);
        float cov = textRow(uGreetingsData, uGreetingsWidth, 0, p, x0, 0.1, h);
        col = mix(col, vec3(1.0, 0.6, 0.3), cov);
    }

    FragColor = vec4(col, 1.0);
}
