#version 330 core
// Part 04: censor gag - dark background with big shaky pulsing "CENSORED!" and the PC tag; uOverlayOnly pass: VHS overlay.
in vec2 vUV;
out vec4 FragColor;

uniform sampler2D uFontTexture;   // C64 font
uniform float uFontCellSize;      // 8
uniform float uFontAtlasSize;     // 128
uniform sampler2D uBebasFont;     // 64 px atlas
uniform sampler2D uTagText;
uniform int uTagLen;
uniform int uOverlayOnly;
uniform vec2 uResolution;         // real render size here
uniform float uTime;
uniform float uBass;

const int WORD[9] = int[9](67, 69, 78, 83, 79, 82, 69, 68, 33);   // C E N S O R E D !

float hash(float n) { return fract(sin(n * 12.9898) * 43758.5453); }

// Glyph of code c from the C64 atlas, g = 0..1 in the cell from its top-left.
float c64Glyph(int c, vec2 g)
{
    if (c <= 32 || c >= 128) return 0.0;
    float cells = uFontAtlasSize / uFontCellSize;
    int n = int(cells + 0.5);
    return texture(uFontTexture, (vec2(c % n, c / n) + g) / cells).a;
}

void main()
{
    vec2 px = vec2(vUV.x, 1.0 - vUV.y) * uResolution;   // real pixels, y down

    if (uOverlayOnly == 1)
    {
        // VHS: per-line noise, a rolling tracking band and a small PLAY marker.
        float line = floor(px.y / 2.0);
        float noise = hash(line + floor(uTime * 30.0) * 91.0);
        float bandY = fract(uTime * 0.15) * 1.3 - 0.15;
        float band = 1.0 - smoothstep(0.0, 0.04, abs((1.0 - vUV.y) - bandY));
        float a = 0.06 * noise + band * 0.25 * hash(floor(px.x / 3.0) + line * 7.0 + uTime);
        vec3 col = vec3(noise);
        float cell = uResolution.y / 30.0;
        vec2 q = (px - vec2(cell * 1.5, cell * 1.5)) / cell;
        if (q.x >= 0.0 && q.x < 4.0 && q.y >= 0.0 && q.y < 1.0 && fract(uTime * 0.8) < 0.7)
        {
            int codes[4] = int[4](80, 76, 65, 89);   // P L A Y
            float g = c64Glyph(codes[int(q.x)], fract(q));
            col = mix(col, vec3(1.0), g);
            a = max(a, g * 0.85);
        }
        FragColor = vec4(col, a);
        return;
    }

    // Dark background with a slight vignette.
    vec3 col = vec3(0.07, 0.05, 0.07) * (1.2 - length(vUV - 0.5));

    // "CENSORED!" centred, pulsing with the bass and a slow sine, shaking in jumps.
    float h = uResolution.y * (0.17 + 0.02 * sin(uTime * 5.0) + 0.03 * uBass);
    float cw = h * 0.8;
    float jump = floor(uTime * 18.0);
    vec2 shake = (vec2(hash(jump), hash(jump + 5.0)) - 0.5) * uResolution.y * 0.02;
    vec2 q = (px - uResolution * 0.5 - shake) / vec2(cw, h) + vec2(4.5, 0.5);
    if (q.x >= 0.0 && q.x < 9.0 && q.y >= 0.0 && q.y < 1.0)
    {
        vec2 g = vec2(0.5 + (fract(q.x) - 0.5) * 0.8, q.y);
        float a = texture(uBebasFont, (vec2(WORD[int(q.x)] % 16, WORD[int(q.x)] / 16) + clamp(g, 0.01, 0.99)) / 16.0).a;
        col = mix(col, vec3(0.95, 0.1, 0.12), a);
    }

    // Tag text along the bottom in the C64 font.
    float cell = uResolution.y / 30.0;
    vec2 t = (px - vec2((uResolution.x - float(uTagLen) * cell) * 0.5, uResolution.y - cell * 2.5)) / cell;
    if (t.x >= 0.0 && t.x < float(uTagLen) && t.y >= 0.0 && t.y < 1.0)
    {
        int c = int(texelFetch(uTagText, ivec2(int(t.x), 0), 0).r * 255.0 + 0.5);
        col = mix(col, vec3(0.8, 0.8, 0.85), c64Glyph(c, fract(t)));
    }

    FragColor = vec4(col, 1.0);
}
