#version 330 core
// Part 09 heart: dark red background, EKG trace, heart picture and pulsing heart symbol; uOverlayOnly 1 draws only the BPM / FLATLINE readout.
in vec2 vUV;
out vec4 FragColor;

uniform vec2 uResolution;
uniform float uSceneTime;
uniform float uSceneProgress;
uniform sampler2D uFontTexture;
uniform sampler2D uHeartTexture;
uniform sampler2D uHeartSymbol;
uniform int uOverlayOnly;

const float BEAT = 1.4;       // seconds between heartbeats
const float FLAT_AT = 0.65;   // progress where the line goes flat

// One heartbeat: small P wave, sharp QRS spike, T wave (ph 0..1 within the beat).
float ekg(float ph)
{
    return 0.08 * exp(-pow((ph - 0.18) / 0.03, 2.0))
         - 0.10 * exp(-pow((ph - 0.27) / 0.008, 2.0))
         + 0.80 * exp(-pow((ph - 0.30) / 0.012, 2.0))
         - 0.25 * exp(-pow((ph - 0.33) / 0.010, 2.0))
         + 0.15 * exp(-pow((ph - 0.48) / 0.04, 2.0));
}

// Trace value at scene time t; flat before the start and after the flatline point.
float trace(float t, float flatTime) { return (t < 0.0 || t >= flatTime) ? 0.0 : ekg(fract(t / BEAT)); }

float glyph(int c, vec2 g)
{
    if (c <= 32 || g.x < 0.0 || g.x > 1.0 || g.y < 0.0 || g.y > 1.0) return 0.0;
    return texture(uFontTexture, (vec2(c % 16, c / 16) + g) / 16.0).a;
}

// Draws one of two constant words at the top-left corner, characters h tall.
float word(vec2 p, bool flat_, float h)
{
    const int BPM[6] = int[6](66, 80, 77, 32, 52, 51);                 // "BPM 43"
    const int FLAT[8] = int[8](70, 76, 65, 84, 76, 73, 78, 69);        // "FLATLINE"
    float adv = h * 0.62;
    vec2 q = p - vec2(0.06, 0.95 - h);
    if (q.y < 0.0 || q.y > h) return 0.0;
    int i = int(floor(q.x / adv));
    int n = flat_ ? 8 : 6;
    if (i < 0 || i >= n) return 0.0;
    int c = flat_ ? FLAT[i] : BPM[i];
    return glyph(c, vec2((q.x - float(i) * adv + (h - adv) * 0.5) / h, 1.0 - q.y / h));
}

void main()
{
    float aspect = uResolution.x / max(uResolution.y, 1.0);
    vec2 p = vec2(vUV.x * aspect, vUV.y);
    bool flat_ = uSceneProgress >= FLAT_AT;

    if (uOverlayOnly == 1)
    {
        float cov = word(p, flat_, 0.09);
        // FLATLINE blinks once a second.
        if (flat_) cov *= step(0.35, fract(uSceneTime));
        if (cov < 0.004) discard;
        FragColor = vec4(flat_ ? vec3(1.0, 0.25, 0.2) : vec3(0.3, 1.0, 0.4), cov);
        return;
    }

    // Dark red background.
    vec3 col = mix(vec3(0.22, 0.02, 0.03), vec3(0.05, 0.0, 0.01), length(vUV - vec2(0.5, 0.55)) * 1.4);

    // Heart picture, faint and large behind the 3D heart, aspect kept.
    vec2 ts = vec2(max(textureSize(uHeartTexture, 0), ivec2(1)));
    vec2 box = vec2(0.7 * ts.x / ts.y, 0.7);
    vec2 uv = (p - vec2(aspect * 0.5, 0.55)) / box + 0.5;
    if (all(greaterThanEqual(uv, vec2(0.0))) && all(lessThanEqual(uv, vec2(1.0))))
    {
        vec4 pic = texture(uHeartTexture, vec2(uv.x, 1.0 - uv.y));
        col = mix(col, pic.rgb, pic.a * 0.35);
    }

    // EKG trace scrolling right to left: the screen shows the last 3 seconds.
    float dur = uSceneProgress > 0.001 ? uSceneTime / uSceneProgress : 18.0;
    float flatTime = FLAT_AT * dur;
    float span = 3.0;
    float px = 1.0 / max(uResolution.x, 1.0);
    float d = 1.0;
    vec2 prev = vec2(0.0);
    for (int k = -12; k <= 12; k++)   // distance to the trace drawn as short segments between nearby columns
    {
        float x = vUV.x + float(k) * px;
        vec2 cur = vec2((x - vUV.x) * aspect, 0.2 + 0.15 * trace(uSceneTime - (1.0 - x) * span, flatTime) - vUV.y);
        if (k > -12)
        {
            vec2 e = cur - prev;
            d = min(d, length(prev + e * clamp(-dot(prev, e) / max(dot(e, e), 1e-9), 0.0, 1.0)));
        }
        prev = cur;
    }
    col += vec3(0.3, 1.0, 0.4) * (smoothstep(0.004, 0.0015, d) + 0.25 * exp(-d * 60.0));

    // Heart symbol in the top-right corner, pulsing with each beat until the flatline.
    float beatPh = fract(uSceneTime / BEAT - 0.3);
    float pulse = flat_ ? 1.0 : 1.0 + 0.2 * exp(-beatPh * 8.0);
    vec2 su = (p - vec2(aspect - 0.12, 0.88)) / (0.12 * pulse) + 0.5;
    if (all(greaterThanEqual(su, vec2(0.0))) && all(lessThanEqual(su, vec2(1.0))))
    {
        vec4 sym = texture(uHeartSymbol, vec2(su.x, 1.0 - su.y));
        col = mix(col, sym.rgb, sym.a);
    }

    FragColor = vec4(col, 1.0);
}
