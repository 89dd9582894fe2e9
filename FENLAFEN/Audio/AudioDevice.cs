/*
 * Wraps one render stream and one capture stream behind start/stop calls for playback and
 * recording. Each captured block arrives through a callback and is queued. When the capture stream
 * reports activation, a separate task drains the queue and hands each block to the handler given
 * at construction. Playback buffers are forwarded to the render stream. The local tone generator
 * fills a looped stereo buffer of its own.
 */
using FENLAFEN.Audio.Common;
using FENLAFEN.Audio.Interfaces;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;


namespace FENLAFEN.Audio
{

    class AudioDevice
    {
        private IAudioRenderStream _audioRenderStream = null;
        private IAudioCaptureStream _audioCaptureStream = null;


        /// <summary>
        /// Producer/consumer hand-off between the capture callback and the draining task; with a
        /// ConcurrentQueue behind it, blocks come out in arrival order.
        /// </summary>
        private BlockingCollection<AudioBufferCapturedEventArgs> _recordedAudioBuffer;
        private bool _isPlaying = false;
        private bool _isRecording = false;

        //looped sound
        private byte[] m_loopedPlaybackBuffer;

        private Action<AudioBufferCapturedEventArgs> _audioCapturedEventHandler;

        public AudioDevice(Action<AudioBufferCapturedEventArgs> audioCapturedEventHandler)
        {
            _audioCapturedEventHandler = audioCapturedEventHandler;
            _audioRenderStream = new AudioRenderStream(OnAudioRenderStreamActivated, OnAudioBufferRendered);
            _audioCaptureStream = new AudioCaptureStream(OnAudioCaptureStreamActivated, OnAudioBufferCaptured);
            // No bound is given, so Add never blocks the capture callback however far the handler
            // lags.
            _recordedAudioBuffer = new BlockingCollection<AudioBufferCapturedEventArgs>(new ConcurrentQueue<AudioBufferCapturedEventArgs>());
            _isRecording = false;
        }
        
        ~AudioDevice()
        {
        }

        private void OnAudioRenderStreamActivated(WaveFormat waveFormat)
        {

        }

        private void OnAudioBufferRendered(AudioBufferRenderedEventArgs e)
        {
            
        }

        private void OnAudioCaptureStreamActivated(WaveFormat waveFormat)
        {
            // The drainer starts only once the stream has activated, and runs on its own task, so
            // the handler does not run inside the capture callback.
            Task.Factory.StartNew(ProcessCapturedAudio);
        }

        private void OnAudioBufferCaptured(AudioBufferCapturedEventArgs e)
        {
            _recordedAudioBuffer.Add(e);
        }

        private void PlaybackDummy()
        {
            while (_isPlaying)
            {
            }
        }

        private void ProcessCapturedAudio()
        {
            AudioBufferCapturedEventArgs audioBufferCapturedEventArgs = null;
            // Keeps draining queued blocks after recording stops. TryTake waits at most 100 ms on
            // an empty queue, so the loop sees the stop and the task ends.
            while (_isRecording || _recordedAudioBuffer.Count > 0)
            {
                if (!_recordedAudioBuffer.TryTake(out audioBufferCapturedEventArgs, 100)) continue;
                // The handler receives a new args object built from the dequeued block's buffer,
                // byte count and channel count.
                _audioCapturedEventHandler(new AudioBufferCapturedEventArgs(audioBufferCapturedEventArgs.Buffer, audioBufferCapturedEventArgs.BytesRecorded,
                    audioBufferCapturedEventArgs.NumberOfChannels));
            }
        }

        private void onDeviceRecordedData()
        {
        }

        private void generateStereoSound(int renderSampleRate, int waveFreq, AudioReaderConfiguration.WAVE_FORM_SIGNAL_TYPE waveType)
        {
            int toneVolume = 32767;
            // Frames per wave period, by integer division. For example, 48000 Hz and a 1000 Hz
            // wave give 48 frames, so halfPeriod is 24.
            int period = renderSampleRate / waveFreq; // in data pair (16bit L+16bit R)
            int halfPeriod = period / 2;
            short sample = -32768; // -32768~32767 (hex 8000~7FFF) => -1.0~+1.0
            short sample_min = -32768;
            short sample_max = 32767;

            short sawSample = sample_min; //for saw signal Sample value

            bool toggle = true;
            int cycle = 0;
            int index = 0;

            // Holds waveFreq/10 whole periods, four bytes per frame. 48 × 4 × 100 is 19200 bytes,
            // which is 0.1 s at 48000 Hz. A waveFreq below 10 gives an empty buffer.
            int halfWaveSize = period * 2 * 2 * (waveFreq / 10);
            m_loopedPlaybackBuffer = new byte[halfWaveSize];
            // Stopping at halfWaveSize - 3 keeps i + 3 inside the array.
            for (int i = 0; i < halfWaveSize - 3; i += 4) // 16bit * 2 = 4 bytes
            {
                if (waveType == AudioReaderConfiguration.WAVE_FORM_SIGNAL_TYPE.SINE)
                {
                    double time = (double)index / renderSampleRate;
                    sample = (short)(Math.Sin(2.0 * Math.PI * waveFreq * time) * toneVolume);
                }
                else //SAW
                {
                    // The level flips between sample_max and sample_min every halfPeriod frames.
                    // At index 0 toggle becomes false, so output starts at 32767. If waveFreq
                    // exceeds half of renderSampleRate, halfPeriod is 0 and this modulo throws
                    // DivideByZeroException.
                    if (index % halfPeriod == 0)
                    {
                        cycle = 0;
                        toggle = !toggle;
                        if (toggle)
                            sawSample = sample_min;
                        else
                            sawSample = sample_max;
                    }
                    sample = sawSample;
                }
                // Each 16-bit sample is written low byte first and copied into both the left and
                // right slots of the frame.
                m_loopedPlaybackBuffer[i] = unchecked((byte)sample);
                m_loopedPlaybackBuffer[i + 1] = unchecked((byte)(sample >> 8));
                m_loopedPlaybackBuffer[i + 2] = unchecked((byte)sample);
                m_loopedPlaybackBuffer[i + 3] = unchecked((byte)(sample >> 8));

                index++;
                cycle++;
            }

        }


        public bool startPlayback()
        {
            // Set before Start so the flag is already true once rendering begins.
            _isPlaying = true;
            _audioRenderStream.Start();
            return true;
        }

        public bool stopPlayback()
        {
            _audioRenderStream.Stop();
            _isPlaying = false;
            return true;
        }

        /// <summary>
        /// Forwards the buffer and channel choice to the render stream, which decides what
        /// leftChannel selects.
        /// </summary>
        public void setupPlayback(byte[] playbackBuffer, bool leftChannel)
        {
            if(_audioRenderStream != null)
            {
                _audioRenderStream.setupPlayback(playbackBuffer, leftChannel);
            }
        }

        public void setupLoopedPlayback(byte[] loopedPlaybackBuffer)
        {
            if(_audioRenderStream != null)
            {
                _audioRenderStream.setupLoopedPlayback(loopedPlaybackBuffer);
            }
        }

        public bool update()
        {

            return true;
        }

        /// <summary>
        /// The flag is raised before Start, so the drain loop sees it true when activation fires.
        /// recordingSampleRate is not passed to the capture stream.
        /// </summary>
        public bool startRecording(int recordingSampleRate)
        {
            _isRecording = true;
            _audioCaptureStream.Start();
            return true;
        }

        public bool stopRecording()
        {
            // The stream stops before the flag clears. Blocks captured up to the stop are still
            // queued, and the loop drains them.
            _audioCaptureStream.Stop();
            _isRecording = false;
            return true;
        }

        public byte[] getRecordedData()
        {
            return null;
        }

        /// <summary>
        /// These static queries return fixed values and consult no stream.
        /// </summary>
        public static bool isDeviceActive()
        {
            return false;
        }

        public static float getMasterVolume()
        {
            return 1.0f;
        }

        public static void setMasterVolume(float volume)
        {
        }

        public static bool isPlaybackFormatSupported(int playbackSampleRate)
        {
            return true;
        }

        public static bool isRecordingFormatSupported(int recordingSampleRate)
        {
            return true;
        }
    }
}
