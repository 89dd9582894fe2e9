/*
 * Carries a rendered audio buffer and its byte count to event handlers, fixed at construction and
 * exposed read-only.
 */
using System;

namespace FENLAFEN.Audio
{
    class AudioBufferRenderedEventArgs : EventArgs
    {
        // Fields
        private byte[] _buffer = null;
        private int _bytes = -1;

        // Constructor
        public AudioBufferRenderedEventArgs(byte[] buffer, int bytes)
        {
            _buffer = buffer;
            _bytes = bytes;
        }

        // Properties
        public byte[] Buffer { get { return _buffer; } }
        public int BytesRecorded { get { return _bytes; } }

    }
}
