// Stand-in for the Windows audio endpoint (a device) that FENLAFEN's AudioDevice plays to and
// records from. It is compiled into FENLAFEN; it opens nothing: Start reports the stream's
// format and Stop ends it. No job of this toolkit reaches it.
using System;
using FENLAFEN.Audio.Common;
using FENLAFEN.Audio.Interfaces;

namespace FENLAFEN.Audio
{
    class AudioRenderStream : IAudioRenderStream
    {
        private Action<WaveFormat> _activated;
        private Action<AudioBufferRenderedEventArgs> _rendered;
        private byte[] _buffer = new byte[0];

        public AudioRenderStream(Action<WaveFormat> activated, Action<AudioBufferRenderedEventArgs> rendered)
        {
            _activated = activated;
            _rendered = rendered;
        }

        public void Start()
        {
            _activated(new WaveFormat());
            _rendered(new AudioBufferRenderedEventArgs(_buffer, _buffer.Length));
        }

        public void Stop()
        {
        }

        public void setupPlayback(byte[] playbackBuffer, bool leftChannel)
        {
            _buffer = playbackBuffer;
        }

        public void setupLoopedPlayback(byte[] loopedPlaybackBuffer)
        {
            _buffer = loopedPlaybackBuffer;
        }
    }

    class AudioCaptureStream : IAudioCaptureStream
    {
        private Action<WaveFormat> _activated;

        public AudioCaptureStream(Action<WaveFormat> activated, Action<AudioBufferCapturedEventArgs> captured)
        {
            _activated = activated;
        }

        public void Start()
        {
            _activated(new WaveFormat());
        }

        public void Stop()
        {
        }
    }
}
