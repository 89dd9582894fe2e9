/*
 * Holds the settings for decoding and generating audio-jack reader signals. It starts from a fixed
 * default built by getDefaultConfiguration, which can then be adjusted from a comma-separated
 * NAME=VALUE string. Setting an input or output sample rate recomputes the per-bit sample counts
 * and timing limits from the current baud, so the baud must be set first and any hand-tuned limits
 * must be set afterwards. setConfigurationParams splits the string and hands each pair to
 * setConfiguration, which matches names ignoring case and keeps the old value when a value fails
 * to parse. getConfigurationParams writes a subset of the settings back in the same format.
 */
using System;

namespace FENLAFEN.Audio
{

	/// <summary>
	/// This class holds all the configuration
	/// parameters used globally for reading audio jack readers
	/// <para>
	/// To setup configuration parameters for a new reader type,
	/// adjust the parameter in <seealso cref="getDefaultConfiguration"/>
	/// used to set the default configuration.
	/// </para>
	/// </summary>
	internal class AudioReaderConfiguration
	{
		internal const string AUDIO_READER_CONFIGURATION_VERSION = "1.0.0.1";
		
		/// <summary>
		/// The numeric values match the INPUT_WAVE_FORM codes that setConfiguration accepts and
		/// getConfigurationParams writes: 0 for sine, 1 for square.
		/// </summary>
		internal enum WAVE_FORM_SIGNAL_TYPE
		{
			SINE = 0,
			SQUARE = 1
		}

		/// <summary>
		/// Values 0, 1 and 2 are the COMMAND_OUTPUT_LOGIC codes that setConfiguration accepts and
		/// getConfigurationParams writes; the default is NON_INVERTED_AND_INVERTED.
		/// </summary>
		internal enum COMMAND_OUTPUT_LOGIC
		{
			NON_INVERTED = 0,
			INVERTED = 1,
			NON_INVERTED_AND_INVERTED = 2
		}
		/// <summary>
		/// Set only through setTransmissionAlertMode, since setConfiguration has no key for it; the
		/// default is FIRST_REAL_BYTE.
		/// </summary>
		internal enum TRANSMISSION_ALERT_MODE
		{
			NEVER = 0,
			FIRST_REAL_BYTE = 1,
			FIRST_REAL_PACKET = 2
		}

		/// <summary>
		/// Fraction of the expected sync span allowed as slack in the generic branch of
		/// setInputDerivedFields; at 7350 baud and 44100 Hz the span is 30 samples, so the slack is
		/// 5.
		/// </summary>
		private const float HALF_BYTE_MARGIN_PERCENTAGE = (1f / 6f);

		/// <summary>
		/// Read by both derived-field methods, but setReaderBaud does not call them, so a new baud
		/// reaches samples per bit and the limits only when a sample rate is set afterwards.
		/// </summary>
		private float readerBaud;
		private int inputSampleRateInHz;
		private int inputChannelConfig;
		private int inputAudioFormat;
		private int outputSampleRateInHz;
		private int outputChannelConfig;
		private int outputAudioFormat;
		/// <summary>
		/// Samples per bit for the generated signal, recomputed by setOutputDerivedFields whenever
		/// the output sample rate is set.
		/// </summary>
		private float outputSamplesPerBit;
		/// <summary>
		/// This field and the next five are the decoder timing limits; setInputDerivedFields
		/// rewrites all six together when the input sample rate is set, so values set earlier are
		/// replaced.
		/// </summary>
		private float samplesPerBit;
		private float halfBitLimit;
		private float upper3BitLimit;
		private float lower3BitLimit;
		private int upperSyncSampleLimit;
		private int lowerSyncSampleLimit;
		private int maxBitPosition;
		/// <summary>
		/// Signed 16-bit thresholds, defaulting to 1000 and -1000; configuration values outside the
		/// short range fail to parse and leave them unchanged.
		/// </summary>
		private short highComparatorThreshold;
		private short lowComparatorThreshold;
		private short highSample;
		private short lowSample;
		private short logicHigh;
		private short logicLow;
		private bool logicInverted;
		/// <summary>
		/// Timeouts in milliseconds; the defaults are 3000 intra-packet, 5000 inter-packet and
		/// 10000 inter-transaction.
		/// </summary>
		private int intraPacketTimeoutInMs;
		private int interPacketTimeoutInMs;
		private int interTransactionTimeoutInMs;
		private int increasingOutputInMs;
		private bool boostUsingEqualizer;
		private bool swapLeftRight;
		private bool bothLeftRight;
		private COMMAND_OUTPUT_LOGIC commandOutputLogic;

		private WAVE_FORM_SIGNAL_TYPE waveFormSignalType;
		private int waveFormFrequency;
		private TRANSMISSION_ALERT_MODE transmissionAlertMode;

		/// <summary>
		/// Private, so instances come only from getDefaultConfiguration; until its setters run,
		/// every field holds its zero default.
		/// </summary>
		private AudioReaderConfiguration()
		{
		}

		/// <summary>
		/// Builds the default profile: 7350 baud, with 44100 Hz, 2-channel, format 16 for both
		/// input and output. The order matters because both sample-rate setters recompute derived
		/// fields from the baud, which must already be in place.
		/// </summary>
		internal static AudioReaderConfiguration getDefaultConfiguration()
		{
			AudioReaderConfiguration config = new AudioReaderConfiguration();
			config.setReaderBaud(7350F);
			// Replaced by setOutputSampleRateInHz on the next line, which recomputes it; at 44100
			// Hz the value is still 6.
			config.setOutputSamplesPerBit(6.0f);
			config.setOutputSampleRateInHz(44100);
			config.setOutputChannelConfig(2);
			config.setOutputAudioFormat(16);
			// These six values are overwritten by setInputSampleRateInHz below, which writes the
			// same numbers for 7350 baud at 44100 Hz.
			config.setSamplesPerBit(6);
			config.setHalfBitLimit(3);
			config.setUpper3BitLimit(21);
			config.setLower3BitLimit(3);
			config.setUpperSyncSampleLimit(35);
			config.setLowerSyncSampleLimit(25);
			config.setMaxBitPosition(1024);
			// Runs setInputDerivedFields using the baud set above; if this call came before
			// setReaderBaud, the generic branch would divide 44100 by a baud of 0 and store
			// infinity.
			config.setInputSampleRateInHz(44100);
			config.setInputChannelConfig(2);
			config.setInputAudioFormat(16);
			config.setHighComparatorThreshold(1000);
			config.setLowComparatorThreshold(-1000);
			config.setHighSample(0x7fff);
			// 0x8000 is an int literal outside the short range, so the cast needs unchecked and
			// yields -32768; together with 0x7fff (32767) these are the limits of a signed 16-bit
			// sample.
			config.setLowSample(unchecked((short)0x8000));
			config.setLogicHigh(1);
			config.setLogicLow(0);
			config.setLogicInverted(false);
			config.setTransmissionAlertMode(TRANSMISSION_ALERT_MODE.FIRST_REAL_BYTE);
			config.setIntraPacketTimeoutInMs(3000);
			config.setInterPacketTimeoutInMs(5000);
			config.setInterTransactionTimeoutInMs(10000);
			config.setWaveFormSignalType(WAVE_FORM_SIGNAL_TYPE.SQUARE);
			config.setWaveFormFrequency(3000);
			config.setIncreasingOutputInMs(500);
			config.setBothLeftRight(true);
			config.setSwapLeftRight(false);
			config.setBoostUsingEqualizer(false);
			config.setCommandOutputLogic(COMMAND_OUTPUT_LOGIC.NON_INVERTED_AND_INVERTED);
			return config;
		}

		/// <summary>
		/// At 7350 baud, four common rates take samples per bit from fixed values; any other pair
		/// divides the rate by the baud.
		/// </summary>
		internal static void setOutputDerivedFields(AudioReaderConfiguration config)
		{
			// readerBaud is a float, but 7350 is exactly representable, so this equality holds
			// whenever the baud was set to 7350.
			if (config.getReaderBaud() == 7350 && config.getOutputSampleRateInHz() == 44100)
			{
				config.setOutputSamplesPerBit(6);
			}
			else if (config.getReaderBaud() == 7350 && config.getOutputSampleRateInHz() == 48000)
			{
				config.setOutputSamplesPerBit(6.531f);
			}
			else if (config.getReaderBaud() == 7350 && config.getOutputSampleRateInHz() == 32000)
			{
				config.setOutputSamplesPerBit(4.352f);
			}
			else if (config.getReaderBaud() == 7350 && config.getOutputSampleRateInHz() == 22050)
			{
				config.setOutputSamplesPerBit(3);
			}
			else
			{
				// The int rate is promoted to float before dividing, so the fraction is kept:
				// 96000 / 7350 gives about 13.06.
				float samplesPerBit = config.getOutputSampleRateInHz() / config.getReaderBaud();
				config.setOutputSamplesPerBit(samplesPerBit);
			}
		}

		/// <summary>
		/// Sets samples per bit, the half-bit limit, the 3-bit bounds and the sync-byte sample
		/// bounds for the input rate. At 7350 baud the four listed rates use fixed values. The
		/// 44100 row equals what the generic formula gives: 6, 3, 25, 35, 3 and 21.
		/// </summary>
		internal static void setInputDerivedFields(AudioReaderConfiguration config)
		{
			if (config.getReaderBaud() == 7350 && config.getInputSampleRateInHz() == 44100)
			{
				config.setSamplesPerBit(6.0f);
				// Computed from the value just stored: 6 / 2 = 3.
				config.setHalfBitLimit(config.getSamplesPerBit() / 2);
				config.setLowerSyncSampleLimit(25);
				config.setUpperSyncSampleLimit(35);
				config.setLower3BitLimit(3);
				config.setUpper3BitLimit(21);
			}
			else if (config.getReaderBaud() == 7350 && config.getInputSampleRateInHz() == 48000)
			{
				// 48000 / 7350 is about 6.5306, stored here as 6.531; the half-bit and lower 3-bit
				// limits are half of that.
				config.setSamplesPerBit(6.531f);
				config.setHalfBitLimit(3.265f);
				config.setLowerSyncSampleLimit(25);
				config.setUpperSyncSampleLimit(35);
				config.setLower3BitLimit(3.265f);
				config.setUpper3BitLimit(21);
			}
			else if (config.getReaderBaud() == 7350 && config.getInputSampleRateInHz() == 32000)
			{
				// 32000 / 7350 is about 4.354, stored as 4.352; the half-bit and lower 3-bit
				// limits are half of that, and the sync window is narrowed to 18 to 26.
				config.setSamplesPerBit(4.352f);
				config.setHalfBitLimit(2.176f);
				config.setLowerSyncSampleLimit(18);
				config.setUpperSyncSampleLimit(26);
				config.setLower3BitLimit(2.176f);
				config.setUpper3BitLimit(15);
			}
			else if (config.getReaderBaud() == 7350 && config.getInputSampleRateInHz() == 22050)
			{
				// 22050 / 7350 is exactly 3, so the half-bit limit is 1.5; the sync window is 12
				// to 18 and the upper 3-bit limit is 10.
				config.setSamplesPerBit(3.0f);
				config.setHalfBitLimit(1.5f);
				config.setLowerSyncSampleLimit(12);
				config.setUpperSyncSampleLimit(18);
				config.setLower3BitLimit(1.5f);
				config.setUpper3BitLimit(10);
			}
			else
			{
				float samplesPerBit = config.getInputSampleRateInHz() / config.getReaderBaud();
				config.setSamplesPerBit(samplesPerBit);
				config.setHalfBitLimit(config.getSamplesPerBit() / 2);
				// The sync span is taken as five bit periods, and the margin is a sixth of that.
				// At 96000 Hz, samplesPerBit is about 13.061 and the span about 65.31. The margin
				// is about 10.88, so lower = 65 - 10 = 55 and upper = 66 + 11 = 77.
				float syncByteSampleLimit = 5 * samplesPerBit;
				float syncByteSampleLimitMargin = syncByteSampleLimit * HALF_BYTE_MARGIN_PERCENTAGE;
				// Floor and Ceiling return whole numbers, so the int cast drops nothing.
				config.setLowerSyncSampleLimit((int)(Math.Floor(syncByteSampleLimit) - Math.Floor(syncByteSampleLimitMargin)));
				config.setUpperSyncSampleLimit((int)(Math.Ceiling(syncByteSampleLimit) + Math.Ceiling(syncByteSampleLimitMargin)));
				// The lower 3-bit limit equals the half-bit limit, and the upper is 3.5 bit
				// periods: 13.061 * 3.5 is about 45.71 at 96000 Hz.
				config.setLower3BitLimit(samplesPerBit / 2);
				config.setUpper3BitLimit((float)(samplesPerBit * 3.5));
			}
		}

		internal float getReaderBaud()
		{
			return readerBaud;
		}

		internal void setReaderBaud(float readerBaud)
		{
			this.readerBaud = readerBaud;
		}

		internal int getWaveFormFrequency()
		{
			return this.waveFormFrequency;
		}

		internal void setWaveFormFrequency(int waveFormFrequency)
		{
			this.waveFormFrequency = waveFormFrequency;
		}

		internal WAVE_FORM_SIGNAL_TYPE getWaveFormSignalType()
		{
			return waveFormSignalType;
		}

		internal void setWaveFormSignalType(WAVE_FORM_SIGNAL_TYPE waveFormSignalType)
		{
			this.waveFormSignalType = waveFormSignalType;
		}

		internal int getInputSampleRateInHz()
		{
			return inputSampleRateInHz;
		}

		internal void setInputSampleRateInHz(int inputSampleRateInHz)
		{
			// The rate must be stored before recomputing, because setInputDerivedFields reads it
			// back through the getter; any limits set earlier are replaced.
			this.inputSampleRateInHz = inputSampleRateInHz;
			setInputDerivedFields(this);
		}

		public int getInputChannelConfig()
		{
			return inputChannelConfig;
		}

		public void setInputChannelConfig(int inputChannelConfig)
		{
			this.inputChannelConfig = inputChannelConfig;
		}

		public int getInputAudioFormat()
		{
			return inputAudioFormat;
		}

		public void setInputAudioFormat(int inputAudioFormat)
		{
			this.inputAudioFormat = inputAudioFormat;
		}

		public int getOutputSampleRateInHz()
		{
			return outputSampleRateInHz;
		}

		public void setOutputSampleRateInHz(int outputSampleRateInHz)
		{
			this.outputSampleRateInHz = outputSampleRateInHz;
			// Recomputes outputSamplesPerBit from the stored rate and the current baud.
			setOutputDerivedFields(this);
		}

		public int getOutputChannelConfig()
		{
			return outputChannelConfig;
		}

		public void setOutputChannelConfig(int outputChannelConfig)
		{
			this.outputChannelConfig = outputChannelConfig;
		}

		public int getOutputAudioFormat()
		{
			return outputAudioFormat;
		}

		public void setOutputAudioFormat(int outputAudioFormat)
		{
			this.outputAudioFormat = outputAudioFormat;
		}

		public float getOutputSamplesPerBit()
		{
			return outputSamplesPerBit;
		}

		/// <summary>
		/// Plain setter with no recomputation; a later setOutputSampleRateInHz replaces the value.
		/// </summary>
		public void setOutputSamplesPerBit(float outputSamplesPerBit)
		{
			this.outputSamplesPerBit = outputSamplesPerBit;
		}

		public float getSamplesPerBit()
		{
			return samplesPerBit;
		}

		/// <summary>
		/// Plain setter; halfBitLimit is not updated to match, and the next input sample rate
		/// overwrites this value.
		/// </summary>
		public void setSamplesPerBit(float samplesPerBit)
		{
			this.samplesPerBit = samplesPerBit;
		}

		public float getHalfBitLimit()
		{
			return halfBitLimit;
		}

		public void setHalfBitLimit(float halfBitLimit)
		{
			this.halfBitLimit = halfBitLimit;
		}

		public float getUpper3BitLimit()
		{
			return upper3BitLimit;
		}

		public void setUpper3BitLimit(float upper3BitLimit)
		{
			this.upper3BitLimit = upper3BitLimit;
		}

		public float getLower3BitLimit()
		{
			return lower3BitLimit;
		}

		public void setLower3BitLimit(float lower3BitLimit)
		{
			this.lower3BitLimit = lower3BitLimit;
		}

		public int getUpperSyncSampleLimit()
		{
			return upperSyncSampleLimit;
		}

		public void setUpperSyncSampleLimit(int upperSyncSampleLimit)
		{
			this.upperSyncSampleLimit = upperSyncSampleLimit;
		}

		public int getLowerSyncSampleLimit()
		{
			return lowerSyncSampleLimit;
		}

		public void setLowerSyncSampleLimit(int lowerSyncSampleLimit)
		{
			this.lowerSyncSampleLimit = lowerSyncSampleLimit;
		}

		public int getMaxBitPosition()
		{
			return maxBitPosition;
		}

		public void setMaxBitPosition(int maxBitPosition)
		{
			this.maxBitPosition = maxBitPosition;
		}

		public short getHighComparatorThreshold()
		{
			return highComparatorThreshold;
		}

		public void setHighComparatorThreshold(short highComparatorThreshold)
		{
			this.highComparatorThreshold = highComparatorThreshold;
		}

		public short getLowComparatorThreshold()
		{
			return lowComparatorThreshold;
		}

		public void setLowComparatorThreshold(short lowComparatorThreshold)
		{
			this.lowComparatorThreshold = lowComparatorThreshold;
		}

		public short getHighSample()
		{
			return highSample;
		}

		public void setHighSample(short highSample)
		{
			this.highSample = highSample;
		}

		public short getLowSample()
		{
			return lowSample;
		}

		public void setLowSample(short lowSample)
		{
			this.lowSample = lowSample;
		}

		public bool isLogicInverted()
		{
			return logicInverted;
		}

		public short getLogicHigh()
		{
			return logicHigh;
		}

		public void setLogicHigh(short logicHigh)
		{
			this.logicHigh = logicHigh;
		}

		public short getLogicLow()
		{
			return logicLow;
		}

		public void setLogicLow(short logicLow)
		{
			this.logicLow = logicLow;
		}

		public void setLogicInverted(bool logicInverted)
		{
			this.logicInverted = logicInverted;
		}

		public TRANSMISSION_ALERT_MODE getTransmissionAlertMode()
		{
			return transmissionAlertMode;
		}

		public void setTransmissionAlertMode(TRANSMISSION_ALERT_MODE transmissionAlertMode)
		{
			this.transmissionAlertMode = transmissionAlertMode;
		}

		public int getIntraPacketTimeoutInMs()
		{
			return intraPacketTimeoutInMs;
		}
		public void setIntraPacketTimeoutInMs(int intraPacketTimeoutInMs)
		{
			this.intraPacketTimeoutInMs = intraPacketTimeoutInMs;
		}

		public int getInterPacketTimeoutInMs()
		{
			return interPacketTimeoutInMs;
		}

		public void setInterPacketTimeoutInMs(int interPacketTimeoutInMs)
		{
			this.interPacketTimeoutInMs = interPacketTimeoutInMs;
		}

		public int getInterTransactionTimeoutInMs()
		{
			return interTransactionTimeoutInMs;
		}

		public void setInterTransactionTimeoutInMs(int interTransactionTimeoutInMs)
		{
			this.interTransactionTimeoutInMs = interTransactionTimeoutInMs;
		}

		public COMMAND_OUTPUT_LOGIC getCommandOutputLogic()
		{
			return commandOutputLogic;
		}

		public void setCommandOutputLogic(COMMAND_OUTPUT_LOGIC commandOutputLogic)
		{
			this.commandOutputLogic = commandOutputLogic;
		}

		public int getIncreasingOutputInMs()
		{
			return increasingOutputInMs;
		}

		public void setIncreasingOutputInMs(int increasingOutputInMs)
		{
			this.increasingOutputInMs = increasingOutputInMs;
		}

		public bool getBoostUsingEqualizer()
		{
			return boostUsingEqualizer;
		}

		public void setBoostUsingEqualizer(bool boostUsingEqualizer)
		{
			this.boostUsingEqualizer = boostUsingEqualizer;
		}

		public bool getSwapLeftRight()
		{
			return swapLeftRight;
		}

		public void setSwapLeftRight(bool swapLeftRight)
		{
			this.swapLeftRight = swapLeftRight;
		}

		public bool getBothLeftRight()
		{
			return bothLeftRight;
		}

		public void setBothLeftRight(bool bothLeftRight)
		{
			this.bothLeftRight = bothLeftRight;
		}

		/// <summary>
		/// Builds a name = value listing, tab-separated and one line per field. It is named
		/// toString and does not override object.ToString, so default string conversion of the
		/// object does not use it. The listing leaves out outputSamplesPerBit, the wave form
		/// settings and the transmission alert mode.
		/// </summary>
		public string toString()
		{
			string toStr = "";
			toStr += String.Format("readerBaud\t= {0}\n", readerBaud);
			toStr += String.Format("inputSampleRateInHz\t= {0}\n", inputSampleRateInHz);
			toStr += String.Format("inputChannelConfig\t= {0}\n", inputChannelConfig);
			toStr += String.Format("inputAudioFormat\t= {0}\n", inputAudioFormat);
			toStr += String.Format("outputSampleRateInHz\t= {0}\n", outputSampleRateInHz);
			toStr += String.Format("outputChannelConfig\t= {0}\n", outputChannelConfig);
			toStr += String.Format("outputAudioFormat\t= {0}\n", outputAudioFormat);
			toStr += String.Format("samplePerBit\t= {0}\n", samplesPerBit);
			toStr += String.Format("halfBitLimit\t= {0}\n", halfBitLimit);
			toStr += String.Format("upper3BitLimit\t= {0}\n", upper3BitLimit);
			toStr += String.Format("lower3BitLimit\t= {0}\n", lower3BitLimit);
			toStr += String.Format("upperSyncSampleLimit\t= {0}\n", upperSyncSampleLimit);
			toStr += String.Format("lowerSyncSampleLimit\t= {0}\n", lowerSyncSampleLimit);
			toStr += String.Format("maxBitPosition\t= {0}\n", maxBitPosition);
			toStr += String.Format("highComparatorThreshold\t= {0}\n", highComparatorThreshold);
			toStr += String.Format("lowComparatorThreshold\t= {0}\n", lowComparatorThreshold);
			toStr += String.Format("highSample\t= {0}\n", highSample);
			toStr += String.Format("lowSample\t= {0}\n", lowSample);
			toStr += String.Format("logicHigh\t= {0}\n", logicHigh);
			toStr += String.Format("logicLow\t= {0}\n", logicLow);
			toStr += String.Format("logicInverted\t= {0}\n", logicInverted);
			toStr += String.Format("intraPacketTimeoutInMs\t= {0}\n", intraPacketTimeoutInMs);
			toStr += String.Format("interPacketTimeoutInMs\t= {0}\n", interPacketTimeoutInMs);
			toStr += String.Format("interTransactionTimeoutInMs\t= {0}\n", interTransactionTimeoutInMs);
			toStr += String.Format("commandOutputLogic\t= {0}\n", commandOutputLogic);
			toStr += String.Format("increasingOutputInMs\t= {0}\n", increasingOutputInMs);
			toStr += String.Format("boostUsingEqualizer\t= {0}\n", boostUsingEqualizer);
			toStr += String.Format("swapLeftRight\t= {0}\n", swapLeftRight);
			toStr += String.Format("bothLeftRight\t= {0}\n", bothLeftRight);
			return toStr;
		}

		/// <summary>
		/// Applies one named setting. Names are compared ignoring case under the current culture,
		/// and an unknown name does nothing. Each branch parses with Convert and swallows any
		/// format or overflow exception, so a bad value leaves the previous setting in place. Only
		/// the two sample-rate keys trigger recomputation of derived fields.
		/// </summary>
		public void setConfiguration(string name, string value)
		{
			try
			{
				if (String.Compare(name, "INPUT_SAMPLE_RATE_IN_HZ", StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					try
					{
						// Triggers setInputDerivedFields, which replaces any HALF_BIT_LIMIT,
						// SAMPLES_PER_BIT, 3-bit or sync limits applied earlier in the same
						// parameter string, so those keys must come after this one.
						int intVal = Convert.ToInt32(value);
						this.setInputSampleRateInHz(intVal);
					}
					catch (Exception)
					{
					}
				}
				else if (String.Compare(name, "INPUT_WAVE_FORM", StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					try
					{
						int intVal = Convert.ToInt32(value);
						// Codes other than 0 and 1 parse but match neither branch, so the wave
						// form stays unchanged.
						if (intVal == 0)
						{
							this.setWaveFormSignalType(WAVE_FORM_SIGNAL_TYPE.SINE);
						}
						else if (intVal == 1)
						{
							this.setWaveFormSignalType(WAVE_FORM_SIGNAL_TYPE.SQUARE);
						}
					}
					catch (Exception)
					{
					}
				}
				else if (String.Compare(name, "WAVE_FORM_FREQUENCY_IN_HZ", StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					try
					{
						int intVal = Convert.ToInt32(value);
						this.setWaveFormFrequency(intVal);
					}
					catch (Exception)
					{
					}
				}
				else if (String.Compare(name, "HALF_BIT_LIMIT", StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					try
					{
						// Parsed as a double using the current culture's number format, then
						// narrowed to float.
						float floatVal = (float)Convert.ToDouble(value);
						this.setHalfBitLimit(floatVal);
					}
					catch (Exception)
					{
					}
				}
				else if (String.Compare(name, "INPUT_AUDIO_FORMAT", StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					try
					{
						int intVal = Convert.ToInt32(value);
						this.setInputAudioFormat(intVal);
					}
					catch (Exception)
					{
					}
				}
				else if (String.Compare(name, "OUTPUT_AUDIO_FORMAT", StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					try
					{
						int intVal = Convert.ToInt32(value);
						this.setOutputAudioFormat(intVal);
					}
					catch (Exception)
					{
					}
				}
				else if (String.Compare(name, "INPUT_CHANNEL_CONFIG", StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					try
					{
						int intVal = Convert.ToInt32(value);
						this.setInputChannelConfig(intVal);
					}
					catch (Exception)
					{
					}
				}
				else if (String.Compare(name, "INTER_PACKET_TIMEOUT_MS", StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					try
					{
						int intVal = Convert.ToInt32(value);
						this.setInterPacketTimeoutInMs(intVal);
					}
					catch (Exception)
					{
					}
				}
				else if (String.Compare(name, "INTER_TRANSACTION_TIMEOUT_MS", StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					try
					{
						int intVal = Convert.ToInt32(value);
						this.setInterTransactionTimeoutInMs(intVal);
					}
					catch (Exception)
					{
					}
				}
				else if (String.Compare(name, "INTRA_PACKET_TIMEOUT_MS", StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					try
					{
						int intVal = Convert.ToInt32(value);
						this.setIntraPacketTimeoutInMs(intVal);
					}
					catch (Exception)
					{
					}
				}
				else if (String.Compare(name, "LOWER_3BIT_LIMIT", StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					try
					{
						float floatVal = (float)Convert.ToDouble(value);
						this.setLower3BitLimit(floatVal);
					}
					catch (Exception)
					{
					}
				}
				else if (String.Compare(name, "LOWER_SYNC_SAMPLE_LIMIT", StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					try
					{
						int intVal = Convert.ToInt32(value);
						this.setLowerSyncSampleLimit(intVal);
					}
					catch (Exception)
					{
					}
				}
				else if (String.Compare(name, "MAX_BIT_POSITION", StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					try
					{
						int intVal = Convert.ToInt32(value);
						this.setMaxBitPosition(intVal);
					}
					catch (Exception)
					{
					}
				}
				else if (String.Compare(name, "READER_BAUD", StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					try
					{
						int intVal = Convert.ToInt32(value);
						// Parsed as an integer, so a fractional baud fails and is ignored. Setting
						// the baud alone recomputes nothing; derived fields follow it only if a
						// sample-rate key comes later.
						this.setReaderBaud(intVal);
					}
					catch (Exception)
					{
					}
				}
				else if (String.Compare(name, "SAMPLES_PER_BIT", StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					try
					{
						float floatVal = (float)Convert.ToDouble(value);
						this.setSamplesPerBit(floatVal);
					}
					catch (Exception)
					{
					}
				}
				else if (String.Compare(name, "UPPER_3BIT_LIMIT", StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					try
					{
						float floatVal = (float)Convert.ToDouble(value);
						this.setUpper3BitLimit(floatVal);
					}
					catch (Exception)
					{
					}
				}
				else if (String.Compare(name, "UPPER_SYNC_SAMPLE_LIMIT", StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					try
					{
						int intVal = Convert.ToInt32(value);
						this.setUpperSyncSampleLimit(intVal);
					}
					catch (Exception)
					{
					}
				}
				else if (String.Compare(name, "OUTPUT_SAMPLE_RATE_IN_HZ", StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					try
					{
						int intVal = Convert.ToInt32(value);
						// Triggers setOutputDerivedFields with whatever baud is current at this
						// point in the pair list.
						this.setOutputSampleRateInHz(intVal);
					}
					catch (Exception)
					{
					}
				}
				else if (String.Compare(name, "LOGIC_INVERTED", StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					try
					{
						// Convert.ToBoolean on a string accepts only true or false text, ignoring
						// case, so 1 or 0 fails and leaves the flag unchanged.
						bool boolVal = Convert.ToBoolean(value);
						this.setLogicInverted(boolVal);
					}
					catch (Exception)
					{
					}
				}
				else if (String.Compare(name, "HIGH_COMPARATOR_THRESHOLD", StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					try
					{
						// Values outside -32768..32767 overflow Int16 and are ignored.
						short shortVal = Convert.ToInt16(value);
						this.setHighComparatorThreshold(shortVal);
					}
					catch (Exception)
					{
					}
				}
				else if (String.Compare(name, "LOW_COMPARATOR_THRESHOLD", StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					try
					{
						short shortVal = Convert.ToInt16(value);
						this.setLowComparatorThreshold(shortVal);
					}
					catch (Exception)
					{
					}
				}
				else if (String.Compare(name, "HIGH_SAMPLE", StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					try
					{
						short shortVal = Convert.ToInt16(value);
						this.setHighSample(shortVal);
					}
					catch (Exception)
					{
					}
				}
				else if (String.Compare(name, "LOW_SAMPLE", StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					try
					{
						short shortVal = Convert.ToInt16(value);
						this.setLowSample(shortVal);
					}
					catch (Exception)
					{
					}
				}
				else if (String.Compare(name, "LOGIC_HIGH", StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					try
					{
						short shortVal = Convert.ToInt16(value);
						this.setLogicHigh(shortVal);
					}
					catch (Exception)
					{
					}
				}
				else if (String.Compare(name, "LOGIC_LOW", StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					try
					{
						short shortVal = Convert.ToInt16(value);
						this.setLogicLow(shortVal);
					}
					catch (Exception)
					{
					}
				}
				else if (String.Compare(name, "COMMAND_OUTPUT_LOGIC", StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					try
					{
						int intVal = Convert.ToInt32(value);
						// Integers other than 0, 1 and 2 fall through the switch without a change.
						switch (intVal)
						{
							case 0:
								this.setCommandOutputLogic(COMMAND_OUTPUT_LOGIC.NON_INVERTED);
								break;
							case 1:
								this.setCommandOutputLogic(COMMAND_OUTPUT_LOGIC.INVERTED);
								break;
							case 2:
								this.setCommandOutputLogic(COMMAND_OUTPUT_LOGIC.NON_INVERTED_AND_INVERTED);
								break;
						}
					}
					catch (Exception)
					{
					}
				}
				else if (String.Compare(name, "INCREASING_OUTPUT_IN_MS", StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					try
					{
						// Read as Int16 even though the field is an int, so values above 32767 are
						// rejected, including any such value that getConfigurationParams writes.
						short shortVal = Convert.ToInt16(value);
						this.setIncreasingOutputInMs(shortVal);
					}
					catch (Exception)
					{
					}
				}
				else if (String.Compare(name, "BOOST_USING_EQUALIZER", StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					try
					{
						short shortVal = Convert.ToInt16(value);
						// Any positive number turns the option on, and 0 or a negative number
						// turns it off; getConfigurationParams writes these flags as 1 or 0.
						this.setBoostUsingEqualizer(shortVal > 0);
					}
					catch (Exception)
					{
					}
				}
				else if (String.Compare(name, "SWAP_LEFT_RIGHT", StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					try
					{
						short shortVal = Convert.ToInt16(value);
						this.setSwapLeftRight(shortVal > 0);
					}
					catch (Exception)
					{
					}
				}
				else if (String.Compare(name, "BOTH_LEFT_RIGHT", StringComparison.CurrentCultureIgnoreCase) == 0)
				{
					try
					{
						short shortVal = Convert.ToInt16(value);
						this.setBothLeftRight(shortVal > 0);
					}
					catch (Exception)
					{
					}
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Applies NAME=VALUE pairs in the order they appear, so a later pair overrides an earlier
		/// one, and a sample-rate key resets derived limits set before it. A null string throws at
		/// Split.
		/// </summary>
		public void setConfigurationParams(string configParams)
		{
			string[] configs = configParams.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
			if (configs.Length > 0)
			{
				for (int i = 0; i < configs.Length; i++)
				{
					// Empty pieces are dropped, so A= yields one part and A=B=C yields three; only
					// pairs with exactly two parts are applied, and anything else is skipped
					// silently.
					string[] parts = configs[i].Split(new string[] { "=" }, StringSplitOptions.RemoveEmptyEntries);
					if (parts.Length == 2)
					{
						// Both sides are upper-cased and trimmed; a value cannot contain a comma,
						// because the whole string was split on commas first.
						string name = parts[0].ToUpper().Trim();
						string value = parts[1].ToUpper().Trim();
						setConfiguration(name, value);
					}
				}
			}
		}

		/// <summary>
		/// Writes back only eight settings, in the format setConfigurationParams reads, with
		/// booleans and enums as integer codes. With the defaults it yields
		/// INPUT_SAMPLE_RATE_IN_HZ=44100,WAVE_FORM_FREQUENCY_IN_HZ=3000,INCREASING_OUTPUT_IN_MS=500,BOOST_USING_EQUALIZER=0,SWAP_LEFT_RIGHT=0,BOTH_LEFT_RIGHT=1,INPUT_WAVE_FORM=1,COMMAND_OUTPUT_LOGIC=2.
		/// </summary>
		public string getConfigurationParams()
		{
			string param = "";
			param += "INPUT_SAMPLE_RATE_IN_HZ=" + getInputSampleRateInHz();
			param += ",WAVE_FORM_FREQUENCY_IN_HZ=" + getWaveFormFrequency();
			param += ",INCREASING_OUTPUT_IN_MS=" + getIncreasingOutputInMs();
			param += ",BOOST_USING_EQUALIZER=" + (getBoostUsingEqualizer() ? 1 : 0);
			param += ",SWAP_LEFT_RIGHT=" + (getSwapLeftRight() ? 1 : 0);
			param += ",BOTH_LEFT_RIGHT=" + (getBothLeftRight() ? 1 : 0);
			// Comparing the enum with the literal 0 tests for SINE; every other value is written
			// as 1.
			param += ",INPUT_WAVE_FORM=" + (getWaveFormSignalType() == 0 ? 0 : 1);
			if (getCommandOutputLogic()==COMMAND_OUTPUT_LOGIC.NON_INVERTED)
			{
				param += ",COMMAND_OUTPUT_LOGIC=0";
			}
			else if (getCommandOutputLogic() == COMMAND_OUTPUT_LOGIC.INVERTED)
			{
				param += ",COMMAND_OUTPUT_LOGIC=1";
			}
			else
			{
				// Reached for NON_INVERTED_AND_INVERTED and for any value outside the three
				// defined members, so both are written as 2.
				param += ",COMMAND_OUTPUT_LOGIC=2";
			}
			return param;
		}
	}

}
