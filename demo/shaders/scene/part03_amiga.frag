#version 330 core
// Part 03: Amiga scene - background pass: rotozoom, logo and tag scroll; uTextOnly pass: only the patch-a-tron lines.
in vec2 vUV;
out vec4 FragColor;

uniform sampler2D uFontTexture;      // demo font atlas (background pass) / DynaPuff (text pass)
uniform sampler2D uLogoTexture;
uniform sampler2D uRotozoomTexture;
uniform sampler2D uTagText;
uniform int uTagLen;
uniform sampler2D uPatchText;
uniform int uPatchWidth;
uniform int uPatchLines;
uniform int uTextOnly;
uniform vec2 uResolution;            // 320x256 virtual screen
uniform float uSceneTime;
uniform float uSceneProgress;
uniform float uTime;

const float PXA = 1.4222;   // a virtual pixel is this much wider than tall on the 16:9 frame

// Glyph coverage of code c, g = position in a cell of width/height ratio `narrow` (centre part of the atlas cell).
float glyph(int c, vec2 g, float narrow)
{
    if (c <= 32 || c >= 128) return 0.0;
    g.x = 0.5 + (g.x - 0.5) * narrow;
    return texture(uFontTexture, (vec2(c % 16, c / 16) + clamp(g, 0.01, 0.99)) / 16.0).a;
}

void main()
{
    vec2 p = vec2(vUV.x, 1.0 - vUV.y) * uResolution;   // virtual pixels, y down

    if (uTextOnly == 1)
    {
        // Patch-a-tron lines, centred in the lower part, 14 px tall, each on a dark strip.
        float h = 14.0, cw = 8.0;
        float top = 250.0 - float(uPatchLines) * (h + 4.0);
        int line = int(floor((p.y - top) / (h + 4.0)));
        float y = p.y - top - float(line) * (h + 4.0);
        vec4 outc = vec4(0.0);
        if (p.y >= top && line < uPatchLines && y < h)
        {
            int len = 0;
            for (int i = 0; i < uPatchWidth; i++)
            {
                if (int(texelFetch(uPatchText, ivec2(i, line), 0).r * 255.0 + 0.5) == 0) break;
                len++;
            }
            float x = p.x - (uResolution.x - float(len) * cw) * 0.5;
            if (x >= -3.0 && x < float(len) * cw + 3.0) outc = vec4(0.0, 0.0, 0.0, 0.45);
            int i = int(floor(x / cw));
            if (x >= 0.0 && i < len)
            {
                int c = int(texelFetch(uPatchText, ivec2(i, line), 0).r * 255.0 + 0.5);
                float a = glyph(c, vec2(fract(x / cw), y / h), cw * PXA / h);
                outc = mix(outc, vec4(1.0, 0.85, 0.3, 1.0), a);
            }
        }
        float fade = smoothstep(0.5, 0.55, uSceneProgress);
        FragColor = vec4(outc.rgb, outc.a * fade);
        return;
    }

    // Rotozoom of the picture, bright on top and dimmed in the lower area where the 3D scene stands.
    vec2 c = (vUV - 0.5) * vec2(16.0 / 9.0, 1.0);   // the real 16:9 frame, so the rotation is not skewed
    float ang = uTime * 0.4;
    float zoom = 1.2 + 0.6 * sin(uTime * 0.7);
    vec2 ruv = mat2(cos(ang), -sin(ang), sin(ang), cos(ang)) * c * zoom + vec2(uTime * 0.1, 0.0);
    vec3 col = texture(uRotozoomTexture, ruv).rgb;
    col *= mix(0.2, 0.8, smoothstep(0.35, 0.6, vUV.y));

    // Logo at the top, kept in aspect inside 40..280 x 6..70.
    ivec2 ts = textureSize(uLogoTexture, 0);
    float aspect = ts.y > 0 ? float(ts.x) / float(ts.y) : 3.0;
    vec2 size = vec2(min(240.0, 64.0 * aspect), 0.0);
    size.y = size.x / aspect;
    vec2 lp = (p - vec2(160.0 - size.x * 0.5, 38.0 - size.y * 0.5 + 2.0 * sin(uTime * 2.0))) / size;
    if (all(greaterThanEqual(lp, vec2(0.0))) && all(lessThan(lp, vec2(1.0))))
    {
        vec4 logo = texture(uLogoTexture, lp);   // lp.y is top-down, the picture's own row order
        col = mix(col, logo.rgb, logo.a);
    }

    // Tag scroll on a dark strip below the logo.
    if (p.y >= 76.0 && p.y < 96.0)
    {
        col *= 0.3;
        float h = 16.0, cw = 9.0;
        float total = float(uTagLen) * cw + uResolution.x;
        float x = p.x - uResolution.x + mod(uSceneTime * 50.0, total);
        int i = int(floor(x / cw));
        float y = p.y - 78.0;
        if (x >= 0.0 && i < uTagLen && y >= 0.0 && y < h)
        {
            int ch = int(texelFetch(uTagText, ivec2(i, 0), 0).r * 255.0 + 0.5);
            float a = glyph(ch, vec2(fract(x / cw), y / h), cw * PXA / h);
            col = mix(col, mix(vec3(1.0, 0.9, 0.5), vec3(1.0, 0.4, 0.2), y / h), a);
        }
    }

    FragColor = vec4(col, 1.0);
}
