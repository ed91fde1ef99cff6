#version 330 core
// Part 02: disk swap - Amiga workbench screen with a CLI typing the packed lines, the floppy sliding in, copper-bar scroller.
in vec2 vUV;
out vec4 FragColor;

uniform sampler2D uFontTexture;    // C64 font, 8x8 cells
uniform sampler2D uFloppyTexture;
uniform sampler2D uTextData;       // lines: 0 wbScreen, 1 cliPrompt, 2 cliCommand, 3 amigaTag, 4 loadingQualara
uniform int uTextWidth;
uniform int uTextLines;
uniform sampler2D uCopperFont;     // 64 px atlas, same grid
uniform vec2 uResolution;          // 320x256 virtual screen
uniform float uSceneTime;
uniform float uTime;

const vec3 WB_BLUE = vec3(0.0, 0.33, 0.67);
const vec3 WHITE = vec3(1.0);
const vec3 ORANGE = vec3(1.0, 0.53, 0.0);
const float PXA = 1.4222;   // a virtual pixel is this much wider than tall on the 16:9 frame

int charAt(int i, int line)
{
    if (line >= uTextLines || i < 0 || i >= uTextWidth) return 0;
    return int(texelFetch(uTextData, ivec2(i, line), 0).r * 255.0 + 0.5);
}

int lineLength(int line)
{
    int n = 0;
    for (int i = 0; i < uTextWidth; i++) { if (charAt(i, line) == 0) break; n++; }
    return n;
}

// Coverage of text line `line` drawn with 8x8 cells from top-left `org`, showing only the first `count` chars.
float textLine(vec2 p, vec2 org, int line, int count)
{
    vec2 q = p - org;
    if (q.y < 0.0 || q.y >= 8.0 || q.x < 0.0) return 0.0;
    int i = int(q.x / 8.0);
    if (i >= count) return 0.0;
    int c = charAt(i, line);
    if (c <= 32 || c >= 128) return 0.0;
    return texture(uFontTexture, (vec2(c % 16, c / 16) + fract(q / 8.0)) / 16.0).a;
}

void main()
{
    vec2 p = vec2(vUV.x, 1.0 - vUV.y) * uResolution;   // virtual pixels, y down
    vec3 col = WB_BLUE;

    // Screen title bar with the workbench line.
    if (p.y < 11.0) col = mix(WHITE, WB_BLUE, textLine(p, vec2(4.0, 2.0), 0, 99));

    // CLI window: white frame, orange title strip, prompt + typed command, then the loading line.
    vec2 w0 = vec2(8.0, 20.0), w1 = vec2(226.0, 96.0);
    if (all(greaterThanEqual(p, w0)) && all(lessThan(p, w1)))
    {
        bool frame = p.x < w0.x + 2.0 || p.x >= w1.x - 2.0 || p.y >= w1.y - 2.0;
        col = frame ? WHITE : (p.y < w0.y + 10.0 ? ORANGE : WB_BLUE);
        int promptLen = lineLength(1);
        int typed = int(max(uSceneTime - 1.0, 0.0) * 12.0);
        float ink = textLine(p, vec2(14.0, 36.0), 1, 99)
                  + textLine(p, vec2(14.0 + float(promptLen) * 8.0, 36.0), 2, typed);
        if (uSceneTime > 4.0 && fract(uSceneTime * 1.5) < 0.75)
            ink += textLine(p, vec2(14.0, 52.0), 4, 99);
        col = mix(col, WHITE, clamp(ink, 0.0, 1.0));
    }

    // Floppy picture sliding in from the right between 3.5 s and 5.5 s.
    float slide = smoothstep(3.5, 5.5, uSceneTime);
    vec2 fp = (p - vec2(mix(330.0, 218.0, slide), 24.0)) / 92.0;
    if (all(greaterThanEqual(fp, vec2(0.0))) && all(lessThan(fp, vec2(1.0))))
        col = texture(uFloppyTexture, fp).rgb;   // fp.y runs top-down, the picture's own row order

    // Copper bars with the tag text scrolling over them in the big font.
    if (p.y >= 160.0 && p.y < 240.0)
    {
        col = vec3(0.0);
        for (int b = 0; b < 4; b++)
        {
            float c = 200.0 + 30.0 * sin(uTime * 1.7 + float(b) * 1.2);
            float d = abs(p.y - c) / 7.0;
            if (d < 1.0)
                col = (0.5 + 0.5 * cos(6.283 * (float(b) * 0.25 + vec3(0.0, 0.33, 0.67)))) * (1.0 - d * d);
        }
        vec2 q = p - vec2(0.0, 184.0);
        if (q.y >= 0.0 && q.y < 32.0)
        {
            int len = lineLength(3);
            float cw = 18.0;   // glyphs fill ~80% of their atlas cell: 0.8 * 32 / PXA
            float total = float(len) * cw + uResolution.x;
            float x = p.x - uResolution.x + mod(uSceneTime * 60.0, total);
            int i = int(floor(x / cw));
            int c = x >= 0.0 ? charAt(i, 3) : 0;
            if (c > 32 && c < 128)
            {
                vec2 g = vec2(0.5 + (fract(x / cw) - 0.5) * cw * PXA / 32.0, q.y / 32.0);
                float a = texture(uCopperFont, (vec2(c % 16, c / 16) + clamp(g, 0.01, 0.99)) / 16.0).a;
                vec3 copper = mix(vec3(1.0, 0.95, 0.4), vec3(0.9, 0.2, 0.05), q.y / 32.0);
                col = mix(col, copper, a);
            }
        }
    }

    FragColor = vec4(col, 1.0);
}
