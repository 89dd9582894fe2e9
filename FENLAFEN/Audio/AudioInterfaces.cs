namespace FENLAFEN.Audio.Common
{
    /// <summary>
    /// The PCM format an audio endpoint runs with.
    /// </summary>
    class WaveFormat
    {
    }
}

namespace FENLAFEN.Audio.Interfaces
{
    interface IAudioRenderStream
    {
        void Start();
        void Stop();
        void setupPlayback(byte[] playbackBuffer, bool leftChannel);
        void setupLoopedPlayback(byte[] loopedPlaybackBuffer);
    }

    interface IAudioCaptureStream
    {
        void Start();
        void Stop();
    }
}
