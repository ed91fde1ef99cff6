#version 330 core
// Part 00: C64 boot screen - the packed boot lines typed in one after another, with a blinking cursor.
in vec2 vUV;
out vec4 FragColor;

uniform sampler2D uFontTexture;
uniform sampler2D uTextData;
uniform int uTextWidth;
uniform int uTextLines;
uniform float uSceneTime;

const vec3 SCREEN = vec3(0.21, 0.16, 0.47);   // C64 blue
const vec3 INK    = vec3(0.42, 0.37, 0.71);   // light blue
const vec3 BORDER = vec3(0.50, 0.45, 0.80);   // lighter border
const float LINE_DELAY = 1.1;                 // seconds between lines
const float TYPE_SPEED = 30.0;                // characters per second

int charAt(int i, int line) { return int(texelFetch(uTextData, ivec2(i, line), 0).r * 255.0 + 0.5); }

int lineLength(int line)
{
    int n = 0;
    for (int i = 0; i < uTextWidth; i++) { if (charAt(i, line) == 0) break; n++; }
    return n;
}

void main()
{
    // 40x25 character screen inside a border.
    vec2 s = (vUV - 0.5) / 0.84 + 0.5;
    if (s.x < 0.0 || s.x >= 1.0 || s.y < 0.0 || s.y >= 1.0) { FragColor = vec4(BORDER, 1.0); return; }
    vec2 cp = vec2(s.x * 40.0, (1.0 - s.y) * 25.0);   // columns left to right, rows top down
    ivec2 cell = ivec2(floor(cp));
    vec2 g = fract(cp);

    // Line k sits on row 1 + 2k; it starts typing at 0.5 + k * LINE_DELAY.
    int current = clamp(int(floor((uSceneTime - 0.5) / LINE_DELAY)), -1, uTextLines - 1);
    int typed = current >= 0 ? int((uSceneTime - 0.5 - float(current) * LINE_DELAY) * TYPE_SPEED) : 0;
    int curLen = current >= 0 ? lineLength(current) : 0;
    ivec2 cursor = current >= 0 ? ivec2(min(typed, curLen), 1 + 2 * current) : ivec2(0, 1);
    if (cursor.x >= 40) cursor.x = 39;

    float ink = 0.0;
    int r = cell.y - 1;
    if (r >= 0 && r % 2 == 0)
    {
        int k = r / 2;
        if (k <= current && k < uTextLines && cell.x < uTextWidth)
        {
            bool shown = k < current || cell.x < typed;
            int c = charAt(cell.x, k);
            if (shown && c > 32 && c < 128)
                ink = texture(uFontTexture, (vec2(c % 16, c / 16) + g) / 16.0).a;
        }
    }

    // Blinking block cursor (inverts the cell).
    if (cell == cursor && fract(uSceneTime * 1.6) < 0.5) ink = 1.0 - ink;

    FragColor = vec4(mix(SCREEN, INK, ink), 1.0);
}
