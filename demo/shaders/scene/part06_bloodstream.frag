#version 330 core
// Part 06: bloodstream - flowing red/black background, rows of C64-era text behind, big era text (C64, Amiga, PC by thirds) in front.
in vec2 vUV;
out vec4 FragColor;

uniform sampler2D uFontTexture;   // Bebas atlas
uniform sampler2D uC64Font;       // generated C64 font
uniform sampler2D uTextC64;
uniform int uTextC64Len;
uniform sampler2D uTextAmiga;
uniform int uTextAmigaLen;
uniform sampler2D uTextPC;
uniform int uTextPCLen;
uniform vec2 uResolution;         // real render size
uniform float uSceneProgress;
uniform float uTime;
uniform float uBass;

int code(sampler2D t, int i) { return int(texelFetch(t, ivec2(i, 0), 0).r * 255.0 + 0.5); }

void main()
{
    vec2 px = vec2(vUV.x, 1.0 - vUV.y) * uResolution;   // real pixels, y down

    // Red/black flow.
    float flow = 0.5 + 0.5 * sin(vUV.y * 9.0 + sin(vUV.x * 3.0 + uTime) * 1.5 - uTime * 2.0);
    vec3 col = mix(vec3(0.02, 0.0, 0.0), vec3(0.45, 0.02, 0.04), flow * (0.7 + 0.3 * uBass));

    // Back layer: every third row of a 25-row grid (clear of the middle band) carries the C64-era text,
    // alternate rows scroll opposite ways.
    float cell = uResolution.y / 25.0;
    int row = int(px.y / cell);
    if (row % 3 == 1 && (row < 10 || row > 14) && uTextC64Len > 0)
    {
        float dir = (row / 3) % 2 == 0 ? 1.0 : -1.0;
        float x = px.x / cell + dir * uTime * 6.0 + float(row) * 7.0;
        int i = int(mod(floor(x), float(uTextC64Len + 4)));
        int c = i < uTextC64Len ? code(uTextC64, i) : 32;
        if (c > 32 && c < 128)
        {
            vec2 g = vec2(fract(x), fract(px.y / cell));
            float a = texture(uC64Font, (vec2(c % 16, c / 16) + g) / 16.0).a;
            col = mix(col, vec3(0.9, 0.35, 0.3), a * 0.45);
        }
    }

    // Front layer: the era text for this third enters from the right and scrolls left at a readable speed.
    float third = min(floor(uSceneProgress * 3.0), 2.0);
    float local = clamp(uSceneProgress * 3.0 - third, 0.0, 1.0);   // 0..1 within the third
    int len = third < 0.5 ? uTextC64Len : (third < 1.5 ? uTextAmigaLen : uTextPCLen);
    float h = uResolution.y * 0.16, cw = h * 0.8;
    float x = (px.x - uResolution.x + local * uResolution.x * 3.0) / cw;
    float y = (px.y - uResolution.y * 0.5) / h + 0.5;
    if (x >= 0.0 && x < float(len) && y >= 0.0 && y < 1.0)
    {
        int i = int(x);
        int c = third < 0.5 ? code(uTextC64, i) : (third < 1.5 ? code(uTextAmiga, i) : code(uTextPC, i));
        if (c > 32 && c < 128)
        {
            vec2 g = vec2(0.5 + (fract(x) - 0.5) * 0.8, y);
            float a = texture(uFontTexture, (vec2(c % 16, c / 16) + clamp(g, 0.01, 0.99)) / 16.0).a;
            col = mix(col, vec3(1.0, 0.92, 0.88), a);
        }
    }

    FragColor = vec4(col, 1.0);
}
