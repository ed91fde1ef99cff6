#version 330 core
// Part 05: Bodyverse - three TVs showing their pictures, zooming into the 2026 TV, overlay lines fading in and out one at a time.
in vec2 vUV;
out vec4 FragColor;

uniform sampler2D uFontTexture;   // DynaPuff atlas
uniform sampler2D uTV1;
uniform sampler2D uTV2;
uniform sampler2D uTV3;
uniform sampler2D uTextData;
uniform int uTextWidth;
uniform int uTextLines;
uniform vec2 uResolution;         // real render size
uniform float uSceneProgress;
uniform float uTime;

int charAt(int i, int line) { return int(texelFetch(uTextData, ivec2(i, line), 0).r * 255.0 + 0.5); }

void main()
{
    float aspect = uResolution.x / max(uResolution.y, 1.0);
    vec2 s = (vUV - 0.5) * vec2(aspect, 1.0);   // screen, height 1, y up

    // Camera: from the row of TVs to the third TV's screen filling the frame.
    float z = smoothstep(0.4, 0.85, uSceneProgress);
    vec2 tv3 = vec2(0.6, 0.0);
    vec2 w = mix(vec2(0.0), tv3, z) + s / mix(1.0, 3.1, z);

    vec3 col = mix(vec3(0.05, 0.04, 0.08), vec3(0.16, 0.12, 0.2), vUV.y);   // dark room
    for (int k = 0; k < 3; k++)
    {
        vec2 d = w - vec2(0.6 * float(k - 1), 0.0);
        vec2 bezel = abs(d) - vec2(0.26, 0.2);
        if (length(max(bezel + 0.03, 0.0)) < 0.03)     // rounded TV cabinet
        {
            col = vec3(0.12, 0.11, 0.1);
            vec2 uv = d / vec2(0.44, 0.33) + 0.5;         // 4:3 screen, uv.y up
            if (all(greaterThanEqual(uv, vec2(0.0))) && all(lessThan(uv, vec2(1.0))))
            {
                vec2 t = vec2(uv.x, 1.0 - uv.y);          // pictures have their first row at t = 0
                vec3 pic = k == 0 ? texture(uTV1, t).rgb : (k == 1 ? texture(uTV2, t).rgb : texture(uTV3, t).rgb);
                col = pic * 0.9 + 0.03;
            }
        }
    }

    // One overlay line at a time, fading in and out, centred near the bottom on a dark strip.
    if (uTextLines > 0)
    {
        float slot = uSceneProgress * float(uTextLines);
        int line = min(int(slot), uTextLines - 1);
        float fade = smoothstep(0.0, 0.15, fract(slot)) * (1.0 - smoothstep(0.85, 1.0, fract(slot)));
        int len = 0;
        for (int i = 0; i < uTextWidth; i++) { if (charAt(i, line) == 0) break; len++; }
        float h = 0.075, cw = h * 0.8;
        vec2 q = vec2(s.x + float(len) * cw * 0.5, -0.38 - s.y) / vec2(cw, h) + vec2(0.0, 0.5);  // cells, y down
        if (q.y >= -0.2 && q.y < 1.2 && q.x >= -0.3 && q.x < float(len) + 0.3)
            col = mix(col, vec3(0.0), 0.5 * fade);
        if (q.y >= 0.0 && q.y < 1.0 && q.x >= 0.0 && q.x < float(len))
        {
            int c = charAt(int(q.x), line);
            vec2 g = vec2(0.5 + (fract(q.x) - 0.5) * 0.8, q.y);
            float a = (c > 32 && c < 128) ? texture(uFontTexture, (vec2(c % 16, c / 16) + clamp(g, 0.01, 0.99)) / 16.0).a : 0.0;
            col = mix(col, vec3(1.0, 0.95, 0.7), a * fade);
        }
    }

    FragColor = vec4(col, 1.0);
}
