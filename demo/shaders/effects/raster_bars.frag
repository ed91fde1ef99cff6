#version 330 core
// Fallback test scene: colourful horizontal raster bars bobbing over black.
in vec2 vUV;
out vec4 FragColor;

uniform float uTime;

void main()
{
    vec3 col = vec3(0.0);
    for (int i = 0; i < 7; i++)
    {
        float fi = float(i);
        float centre = 0.5 + 0.38 * sin(uTime * 1.4 + fi * 0.55);
        float d = abs(vUV.y - centre) / 0.045;
        if (d < 1.0)
        {
            // Each bar is a gradient: bright in the middle, its own hue towards the edges.
            vec3 hue = 0.5 + 0.5 * cos(6.283185 * (fi / 7.0 + vec3(0.0, 0.33, 0.67)));
            col = mix(hue, vec3(1.0), (1.0 - d) * 0.6) * (1.0 - d * d);
        }
    }
    FragColor = vec4(col, 1.0);
}
