/*
 * Carries per-frame playback, music and screen values to the timeline, the shader uniforms and the
 * scenes; Time is PositionSeconds narrowed to float.
 */
namespace PelvaLio.Engine;

public struct SyncData
{
    public double PositionSeconds;
    public int Order;
    public int Row;
    public float Bass;
    public float Snare;
    public float Lead;
    public float BeatPhase;
    public int BeatNumber;
    public float SceneLocalTime;
    public float SceneProgress;
    public float DeltaTime;
    public AudioEngine Audio;
    public int ScreenWidth;
    public int ScreenHeight;

    public float Time => (float)PositionSeconds;
}
