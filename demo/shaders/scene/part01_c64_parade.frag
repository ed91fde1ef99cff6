#version 330 core
// Part 01: C64 parade - QUALARA logo on top, raster-coloured scroller across a line, the C64 tag below.
in vec2 vUV;
out vec4 FragColor;

uniform sampler2D uFontTexture;
uniform sampler2D uLogoTexture;
uniform sampler2D uTextData;
uniform int uTextLen;
uniform sampler2D uTagText;
uniform int uTagLen;
uniform vec2 uResolution;   // 320x200 virtual screen
uniform float uSceneTime;
uniform float uTime;

float glyph(int c, vec2 g)
{
    if (c <= 32 || c >= 128) return 0.0;
    return texture(uFontTexture, (vec2(c % 16, c / 16) + g) / 16.0).a;
}

// A few C64 palette colours cycled by scanline for the raster colours.
vec3 raster(float y)
{
    vec3 pal[8] = vec3[8](vec3(0.53, 0.22, 0.20), vec3(0.72, 0.41, 0.38), vec3(0.75, 0.81, 0.45),
                          vec3(1.0), vec3(0.67, 1.0, 0.93), vec3(0.44, 0.64, 0.96),
                          vec3(0.42, 0.37, 0.71), vec3(0.80, 0.50, 0.80));
    return pal[int(mod(floor(y / 2.0), 8.0))];
}

void main()
{
    vec2 p = vec2(vUV.x, 1.0 - vUV.y) * uResolution;   // virtual pixels, y down from the top
    vec3 col = vec3(0.0);

    // Logo in the upper part: fitted (keeping its aspect) into the box 20..300 x 10..94, gently bobbing.
    ivec2 ts = textureSize(uLogoTexture, 0);
    float aspect = ts.y > 0 ? float(ts.x) / float(ts.y) : 3.0;
    vec2 size = vec2(min(280.0, 84.0 * aspect), 0.0);
    size.y = size.x / aspect;
    vec2 origin = vec2(160.0 - size.x * 0.5, 52.0 - size.y * 0.5 + 3.0 * sin(uTime * 2.0));
    vec2 lp = (p - origin) / size;   // 0..1, top-down, which is the picture's own row order
    if (all(greaterThanEqual(lp, vec2(0.0))) && all(lessThan(lp, vec2(1.0))))
    {
        vec4 logo = texture(uLogoTexture, lp);
        col = mix(col, logo.rgb, logo.a);
    }

    // Scroller: 16x16 characters moving right to left along rows 124..140.
    if (p.y >= 124.0 && p.y < 140.0)
    {
        float y = p.y - 124.0;
        col = raster(p.y + uTime * 30.0) * 0.25;   // raster bar behind the line
        float total = float(uTextLen) * 16.0 + uResolution.x;
        float x = p.x - uResolution.x + mod(uSceneTime * 70.0, total);
        int i = int(floor(x / 16.0));
        if (x >= 0.0 && i < uTextLen)
        {
            int c = int(texelFetch(uTextData, ivec2(i, 0), 0).r * 255.0 + 0.5);
            float a = glyph(c, vec2(fract(x / 16.0), y / 16.0));
            col = mix(col, raster(p.y * 2.0 - uTime * 40.0), a);
        }
    }
    // Thin raster lines framing the scroller.
    if ((p.y >= 118.0 && p.y < 121.0) || (p.y >= 143.0 && p.y < 146.0))
        col = raster(p.x * 0.5 + uTime * 60.0);

    // Tag text, 8x8 characters centred on rows 168..176.
    if (p.y >= 168.0 && p.y < 176.0)
    {
        float x = p.x - (uResolution.x - float(uTagLen) * 8.0) * 0.5;
        int i = int(floor(x / 8.0));
        if (x >= 0.0 && i < uTagLen)
        {
            int c = int(texelFetch(uTagText, ivec2(i, 0), 0).r * 255.0 + 0.5);
            col = mix(col, vec3(0.67, 1.0, 0.93), glyph(c, vec2(fract(x / 8.0), (p.y - 168.0) / 8.0)));
        }
    }

    FragColor = vec4(col, 1.0);
}
