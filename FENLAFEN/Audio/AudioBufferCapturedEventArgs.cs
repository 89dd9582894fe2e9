/*
 * Carries one captured audio buffer to event handlers: the byte array, how many of its bytes were
 * recorded, and the channel count. All three are fixed by the constructor and exposed read-only.
 */
using System;

namespace FENLAFEN.Audio
{
    class AudioBufferCapturedEventArgs : EventArgs
    {
        // Fields
        private byte[] _buffer = null;
        private int _bytes = -1;
        private int _nChannels;

        // Constructor
        public AudioBufferCapturedEventArgs(byte[] buffer, int bytes, int nChannels)
        {
            _buffer = buffer;
            _bytes = bytes;
            _nChannels = nChannels;
        }

        // Properties
        public byte[] Buffer { get { return _buffer; } }
        public int BytesRecorded { get { return _bytes; } }
        public int NumberOfChannels { get { return _nChannels; } }
   
    }
}
