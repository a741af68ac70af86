/*
 * Detects HID sensors with product IDs 0x5012 and 0x5016–0x5019 and talks to them through a
 * line-based text protocol. Each command is sent as one write that starts with 0x02, and the reply
 * is gathered by repeated 0x03 'S' poll writes and reads until CR LF arrives. The factory reads
 * the identity, the serial number and the calibration flag, then builds a Sensor5012 and sends it
 * a first configuration. Sensor5012 guards the device with one AsyncLock, which it shares with its
 * configs and its zero-calibration function. Each mode or config change sends the whole "G"
 * configuration again, and its reply sets the full-scale maxima attached to later readings.
 * ReadValues sends "T", checks for 14 comma fields and hands them to the current mode, which
 * applies a running average set by the smoothing config.
 */
using Calrira.SensorLibrary.Config;
using Calrira.SensorLibrary.PulseAnalysis;
using Calrira.SensorLibrary.Sensors.Properties;
using Calrira.Utilities;
using Newtonsoft.Json;
using Nito.AsyncEx;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using static System.FormattableString;

namespace Calrira.SensorLibrary.Sensors
{
	public class Sensor5012Factory : ISensorFactory
	{

		private const string CommandIdentify = "I";
		private const string CommandGetCalibrationFlag = "F";
		private const string CommandConfigure = "G";
		private const string CommandDataTransmissionMode = "D";
		private const string CommandZeroCalibration = "Z";
		private const string CommandStopTransmission = "U";
		private const string CommandTransmitSingleDataSet = "T";
		private const string CommandSerial = "S";
		/// <summary>
		/// Every command ends with CR LF, and BufferEndsWithNewLine looks for the same two bytes to
		/// know that a reply is complete.
		/// </summary>
		private const string CommandTerminator = "\r\n";

		/// <summary>
		/// Written before every stream.Read in ReadCommandResponseImpl; its leading 0x03 sets it
		/// apart from command frames, which SendCommandImpl starts with 0x02.
		/// </summary>
		private static readonly byte[] readDataCommand = { 0x03, (byte)'S' };

		public async Task<Option<Sensor>> CreateSensor(SensorStream stream)
		{
			// Streams that are not HID yield None rather than an exception, so callers can try
			// other factories.
			if (!(stream is SensorStream.HIDSensorStream hidStream))
			{
				return Option.None<Sensor>();
			}

			switch (hidStream.ProductID)
			{
				default:
					return Option.None<Sensor>();
				case 0x5012 /* 5012 */:
				case 0x5016 /* 5016 */:
				case 0x5017 /* 5017 */:
				case 0x5018 /* 5018 */:
				case 0x5019 /* 5019 */:
					// Sends a 0x03 'P' frame before any query; no reply to it is read here.
					await hidStream.Write(new byte[] { 0x03, 0x50 /* P */ }, 0xFF);

					string identification = await QueryDeviceRetryImpl(hidStream, CommandIdentify + CommandTerminator);

					// The serial is the second comma field of the "S" reply, trimmed, so
					// "S,12345\r\n" gives "12345"; a reply with no comma makes the [1] indexer
					// throw.
					string serial = (await QueryDeviceRetryImpl(hidStream, CommandSerial + CommandTerminator)).Split(new[] { ',' })[1].Trim();

					// Verify that the sensor is calibrated for Zero calibration
					string calibrationResult = await QueryDeviceRetryImpl(hidStream, CommandGetCalibrationFlag + CommandTerminator);

					// Compares the whole reply, terminator included. Any other text, such as
					// "F,NAK\r\n", throws, and no sensor is returned.
					if (calibrationResult != "F,ACK" + CommandTerminator)
					{
						throw new Errors.SensorNotCalibratedException();
					}

					var sensor = new Sensor5012(hidStream, identification, serial);

					// Must finish before the sensor is handed out, because it fills maxPower,
					// maxPowerReflected and maxPowerPeak; until then they stay 0.
					await sensor.UpdateConfiguration();

					return Option.Some<Sensor>(sensor);
			}
		}

		/// <summary>
		/// Encodes the command as UTF-8 and puts 0x02 in front, so "I\r\n" goes out as 02 49 0D 0A
		/// in a single write.
		/// </summary>
		private static async Task SendCommandImpl(SensorStream.HIDSensorStream stream, string command)
		{
			byte[] commandData = Encoding.UTF8.GetBytes(command).Prepend((byte)0x02).ToArray();
			await stream.Write(commandData, 0xFF);
		}

		/// <summary>
		/// Polls until the gathered bytes end in CR LF and returns them decoded, terminator
		/// included. shouldRetry is asked only after a poll that did not finish, so at least one
		/// poll always happens, even with () =&gt; false. Once shouldRetry returns false it throws
		/// SensorTimeoutException.
		/// </summary>
		private static async Task<string> ReadCommandResponseImpl(SensorStream.HIDSensorStream stream, Func<bool> shouldRetry)
		{
			List<byte> resultData = new List<byte>(256);

			do
			{
				await stream.Write(readDataCommand, 0xFF);

				byte[] buffer = await stream.Read();

				// An empty read adds nothing; the loop waits and polls again.
				if (buffer.Length != 0)
				{
					// The first byte of every report is skipped. If the rest is all zero, the
					// attempt is abandoned with RetryException. This includes a one-byte report,
					// because All is true on an empty sequence.
					if (buffer.Skip(1).All(b => b == 0x00))
					{
						throw new RetryException();
					}

					// Only the bytes before the first 0xFF are kept, so the report
					// [x,'F',',','A',0xFF,0xFF] adds "F,A".
					resultData.AddRange(buffer.Skip(1).TakeWhile(b => b != 0xFF));
				}

				if (BufferEndsWithNewLine(resultData))
				{
					byte[] bytes = resultData.ToArray();
					return Encoding.UTF8.GetString(bytes, 0, bytes.Length);
				}

				await Task.Delay(50);
			}
			while (shouldRetry());

			throw new Errors.SensorTimeoutException();
		}

		/// <summary>
		/// Needs more than two bytes, so a reply that is only "\r\n" never counts as complete and
		/// polling goes on.
		/// </summary>
		private static bool BufferEndsWithNewLine(List<byte> buffer) => buffer.Count > 2 && buffer[buffer.Count - 2] == 0x0D && buffer[buffer.Count - 1] == 0x0A;

		private static async Task<string> QueryDeviceImpl(SensorStream.HIDSensorStream stream, string command, Func<bool> shouldRetryRead)
		{
			await SendCommandImpl(stream, command);
			return await ReadCommandResponseImpl(stream, shouldRetryRead);
		}

		/// <summary>
		/// Each attempt sends the command again and reads afresh. Any exception is caught while
		/// retryCount &gt; 0. With the default 5, the fifth failure drops the count to 0, the loop
		/// ends, and RetryException replaces the last error. With retryCount 0, the first failure
		/// passes through unchanged.
		/// </summary>
		private static async Task<string> QueryDeviceRetryImpl(SensorStream.HIDSensorStream stream, string command, int retryCount = 5)
		{
			do
			{
				try
				{
					// Reset on every attempt. The post-decrement lambda returns true 20 times and
					// then false, so one attempt makes at most 21 polls, with 50 ms pauses between
					// them.
					int readFrameCap = 20;

					return await QueryDeviceImpl(stream, command, () => readFrameCap-- > 0);
				}
				catch (Exception) when (retryCount > 0)
				{
					--retryCount;
				}
			} while (retryCount > 0);

			throw new RetryException();
		}

		/// <summary>
		/// Signals either an all-zero report or used-up retries. QueryDeviceRetryImpl catches it
		/// like any other exception while retries remain.
		/// </summary>
		private class RetryException : Exception
		{
		}

		/// <summary>
		/// One connected unit. Every public operation that touches the device takes Lock first, so
		/// commands and their replies never interleave on the stream.
		/// </summary>
		private sealed class Sensor5012 : Sensor
		{
			private readonly SensorStream.HIDSensorStream stream;
			/// <summary>
			/// The same lock object is handed to each config through SensorLock and is taken by
			/// ZeroCalibrationFunction.Run.
			/// </summary>
			private readonly AsyncLock Lock = new AsyncLock();

			/// <summary>
			/// Filled from the "G" reply in UpdateConfiguration: maxPower is the reported value,
			/// reflected is a tenth of it, and peak is three times it. They are used as the maxima
			/// of readings.
			/// </summary>
			private double maxPower;
			private double maxPowerReflected;
			private double maxPowerPeak;

			/// <summary>
			/// Positions of fields in the 14-field "T" reply, as split by ReadValues.
			/// </summary>
			private const int burstPowerIndex = 1;
			private const int forwardPowerIndex = 3;
			private const int reflectedPowerIndex = 4;
			private const int peakPowerIndex = 5;
			private const int ccdfFactorIndex = 9;
			private const int crestFactorIndex = 10;
			private const int dutyCycleIndex = 11;


			/// <summary>
			/// Running sums and sample count for smoothing. They carry over between ReadValues
			/// calls and across mode switches, and reset only when a window completes.
			/// </summary>
			public int avgIndex = 0;
			public double forwardPowerValue_ = 0;
			public double reflectedPowerValue_ = 0;
			public double peakPowerValue_ = 0;
			public double burstPowerValue_ = 0;
			public double crestFactorValue_ = 0;

			internal Sensor5012(SensorStream.HIDSensorStream hidStream, string identification, string serial)
			{
				stream = hidStream;

				// The identification "A,B,C\r\n" gives Model "A" and FirmwareVersion "C (B)".
				// Fewer than three fields throws InvalidSensorDataException.
				string[] parts = identification.TrimEnd().Split(new[] { ',' });
				if (parts.Length < 3) throw new Errors.InvalidSensorDataException();

				Model = parts[0];
				FirmwareVersion = parts[2] + " (" + parts[1] + ")";
				Serial = serial;

				var averageMode = new Mode5012AveragePower(this);
				Modes = new SensorMode[] { averageMode, new Mode5012CCDF(this) }.AsReadOnly();
				// currentMode must be set before UpdateConfiguration runs, because that method
				// reads ModeNumber from it.
				currentMode = averageMode;

				// The starting values of the configs make up the first "G" command: offset 0,
				// smoothing "0", filter 10000 kHz and CCDF limit 150.
				offsetConfig        = new OffsetConfig(this);
				smoothingConfig     = new SmoothingConfig(this);
				filterValueConfig   = new FilterValueConfig(this);
				ccdfLimitConfig     = new CCDFLimitConfig(this);

				GlobalConfigs       = MakeConfigList(offsetConfig, smoothingConfig, filterValueConfig, ccdfLimitConfig);

				GlobalDeviceFunctions = new IDeviceFunction[] { new ZeroCalibrationFunction(this) }.AsReadOnly();
			}

			public override string Model { get; }

			public override ModelFamily ModelFamily { get; } = new ModelFamily("5012");

			public override string Serial { get; }

			public override string FirmwareVersion { get; }

			public override double OffsetSettingValue => (double)offsetConfig.ConfigValueInternal;

			/// <summary>
			/// Parses the Name of the chosen smoothing option, so "32" gives 32. The names must
			/// stay integer text.
			/// </summary>
			public override int SmoothingSettingValue => int.Parse(smoothingConfig.Value.Name);

			/// <summary>
			/// Cleared at the start of each CreateCommonReadings call and set only on the call that
			/// completes a smoothing window.
			/// </summary>
			public override bool DataReady { get; set; } = false;

			public override SensorStream Stream => stream;

			private readonly static Reading.DoubleReading forwardAveragePowerReading = new Reading.DoubleReading(ReadingIDs.ForwardAveragePower, ReadingNames.ForwardAveragePower, UnitKind.Power.Watts);
			private readonly static Reading.DoubleReading reflectedAveragePowerReading = new Reading.DoubleReading(ReadingIDs.ReflectedAveragePower, ReadingNames.ReflectedAveragePower, UnitKind.Power.Watts);
			private readonly static Reading.DoubleReading matchReading = new Reading.DoubleReading(ReadingIDs.Match, ReadingNames.Match, UnitKind.Match.ReflectionCoefficient);
			private readonly static Reading.DoubleReading peakPowerReading = new Reading.DoubleReading(ReadingIDs.PeakEnvelopePower, ReadingNames.PeakEnvelopePower, UnitKind.Power.Watts);
			private readonly static Reading.DoubleReading burstAveragePowerReading = new Reading.DoubleReading(ReadingIDs.BurstAveragePower, ReadingNames.BurstAveragePower, UnitKind.Power.Watts);
			private readonly static Reading.DoubleReading crestFactorReading = new Reading.DoubleReading(ReadingIDs.CrestFactor, ReadingNames.CrestFactor, UnitKind.DecibelKind.Decibels);
			private readonly static Reading.DoubleReading dutyCycleReading = new Reading.DoubleReading(ReadingIDs.DutyCycle, ReadingNames.DutyCycle, UnitKind.PercentKind.Percent);
			private readonly static Reading.DoubleReading ccdfFactorReading = new Reading.DoubleReading(ReadingIDs.CCDFFactor, ReadingNames.CCDFFactor, UnitKind.PercentKind.Percent);

			/// <summary>
			/// Base for the two modes. ModeNumber goes into the "G" command as a character code,
			/// and ParseResults turns the split "T" fields into the mode's readings.
			/// </summary>
			private abstract class Mode5012 : SensorMode
			{
				public Sensor5012 Sensor { get; }
				public int ModeNumber { get; }

				protected Mode5012(Sensor5012 sensor, ModeID id, string name, int modeNumber, IReadOnlyList<Reading> readings) : base(id, name, readings)
				{
					Sensor = sensor;
					ModeNumber = modeNumber;
				}

				public abstract IReadOnlyList<ReadingResult> ParseResults(string[] values, DateTime timestamp);
			}

			private sealed class Mode5012AveragePower : Mode5012
			{
				/// <summary>
				/// Mode number 1. It adds duty cycle, parsed raw from field 11 and never averaged,
				/// with a maximum of 100.
				/// </summary>
				public Mode5012AveragePower(Sensor5012 sensor) : base(sensor, ModeIDs.AveragePower, ModeNames.AveragePower, 1, new Reading[] { forwardAveragePowerReading, reflectedAveragePowerReading, matchReading, peakPowerReading, burstAveragePowerReading, crestFactorReading, dutyCycleReading }.AsReadOnly())
				{
				}

				public override IReadOnlyList<ReadingResult> ParseResults(string[] values, DateTime timestamp)
				{
					var readings = Sensor.CreateCommonReadings(values, timestamp);

					return new ReadingResult[]{ readings.ForwardPowerResult, readings.ReflectedPowerResult, readings.MatchResult, readings.PeakPowerResult, readings.BurstPowerResult, readings.CrestFactorResult,
						new ReadingResult.DoubleResult(dutyCycleReading, double.Parse(values[dutyCycleIndex], CultureInfo.InvariantCulture), 100, timestamp) }.AsReadOnly();
				}
			}

			private sealed class Mode5012CCDF : Mode5012
			{
				/// <summary>
				/// Mode number 5. It adds the CCDF factor, parsed raw from field 9 and never
				/// averaged, with a maximum of 100.
				/// </summary>
				public Mode5012CCDF(Sensor5012 sensor) : base(sensor, ModeIDs.CCDF, ModeNames.CCDF, 5, new Reading[] { forwardAveragePowerReading, reflectedAveragePowerReading, matchReading, peakPowerReading, burstAveragePowerReading, crestFactorReading, ccdfFactorReading }.AsReadOnly())
				{
				}

				public override IReadOnlyList<ReadingResult> ParseResults(string[] values, DateTime timestamp)
				{
					var readings = Sensor.CreateCommonReadings(values, timestamp);

					return new ReadingResult[]{ readings.ForwardPowerResult, readings.ReflectedPowerResult, readings.MatchResult, readings.PeakPowerResult, readings.BurstPowerResult, readings.CrestFactorResult,
						new ReadingResult.DoubleResult(ccdfFactorReading, double.Parse(values[ccdfFactorIndex], CultureInfo.InvariantCulture), 100, timestamp) }.AsReadOnly();
				}
			}

			private struct CommonReadings
			{
				public CommonReadings(ReadingResult forwardPowerResult, ReadingResult reflectedPowerResult, ReadingResult matchResult, ReadingResult peakPowerResult, ReadingResult burstPowerResult, ReadingResult crestFactorResult)
				{
					ForwardPowerResult = forwardPowerResult;
					ReflectedPowerResult = reflectedPowerResult;
					MatchResult = matchResult;
					PeakPowerResult = peakPowerResult;
					BurstPowerResult = burstPowerResult;
					CrestFactorResult = crestFactorResult;
				}

				public ReadingResult ForwardPowerResult { get; }
				public ReadingResult ReflectedPowerResult { get; }
				public ReadingResult MatchResult { get; }
				public ReadingResult PeakPowerResult { get; }
				public ReadingResult BurstPowerResult { get; }
				public ReadingResult CrestFactorResult { get; }
			}

			/// <summary>
			/// Adds each sample to the sums and returns raw values until the window is full. With
			/// smoothing 8, calls 1–7 return that call's sample with DataReady false, and call 8
			/// returns the mean of all 8 with DataReady true and resets. With smoothing 0, every
			/// call completes at once and returns the raw sample. If smoothing is lowered
			/// mid-window, for example from 128 to 8 at count 20, the next call averages over 21.
			/// </summary>
			private CommonReadings CreateCommonReadings(string[] values, DateTime timestamp)
			{
				this.DataReady = false;
				if (avgIndex == 0)
				{
					forwardPowerValue_ = 0.0;
					reflectedPowerValue_ = 0.0;
					peakPowerValue_ = 0.0;
					burstPowerValue_ = 0.0;
					crestFactorValue_ = 0.0;
				}

				// Parsed with the invariant culture, so '.' is the decimal point. Text that is not
				// a number throws FormatException.
				double forwardPower = double.Parse(values[forwardPowerIndex], CultureInfo.InvariantCulture);
				double reflectedPower = double.Parse(values[reflectedPowerIndex], CultureInfo.InvariantCulture);
				double peakPower = double.Parse(values[peakPowerIndex], CultureInfo.InvariantCulture);
				double burstPower = double.Parse(values[burstPowerIndex], CultureInfo.InvariantCulture);
				double crestFactor = double.Parse(values[crestFactorIndex], CultureInfo.InvariantCulture);
				avgIndex++;
				forwardPowerValue_ += forwardPower;
				reflectedPowerValue_ += reflectedPower;
				peakPowerValue_ += peakPower;
				burstPowerValue_ += burstPower;
				crestFactorValue_ += crestFactor;
				if (avgIndex >= this.SmoothingSettingValue)
				{
					if (this.SmoothingSettingValue > 0)
					{
						forwardPower = forwardPowerValue_ / avgIndex;
						reflectedPower = reflectedPowerValue_ / avgIndex;
						peakPower = peakPowerValue_ / avgIndex;
						burstPower = burstPowerValue_ / avgIndex;
						crestFactor = crestFactorValue_ / avgIndex;
					}

					this.DataReady = true;

					avgIndex = 0;
				}

				// Match is computed from whichever forward and reflected values the branch above
				// left, averaged or raw. The power maxima come from the last UpdateConfiguration.
				return new CommonReadings(
					new ReadingResult.DoubleResult(forwardAveragePowerReading, forwardPower, maxPower, timestamp),
					new ReadingResult.DoubleResult(reflectedAveragePowerReading, reflectedPower, maxPowerReflected, timestamp),
					new ReadingResult.DoubleResult(matchReading, CommonOperations.CalculateMatchReflectionCoeff(forwardPower, reflectedPower), 1, timestamp),
					new ReadingResult.DoubleResult(peakPowerReading, peakPower, maxPowerPeak, timestamp),
					new ReadingResult.DoubleResult(burstAveragePowerReading, burstPower, maxPower, timestamp),
					new ReadingResult.DoubleResult(crestFactorReading, crestFactor, 10, timestamp) // A Crest Factor of 10 dB represents a PAR of 10, the highest we can see for special cases.
				);
			}

			public override IReadOnlyList<SensorMode> Modes { get; }

			public override IReadOnlyList<IEditableConfig> GlobalConfigs { get; }
			/// <summary>
			/// This sensor has no plug-and-play configs.
			/// </summary>
			public override IReadOnlyList<IEditableConfig> GlobalConfigsPnP { get; } = new IEditableConfig[0];

			private static IReadOnlyList<IEditableConfig> MakeConfigList(params IEditableConfig[] configs) => configs.AsReadOnly();

			private readonly OffsetConfig offsetConfig;
			private readonly SmoothingConfig smoothingConfig;
			private readonly FilterValueConfig filterValueConfig;
			private readonly CCDFLimitConfig ccdfLimitConfig;

			public override IReadOnlyList<IDeviceFunction> GlobalDeviceFunctions { get; }

			private Mode5012 currentMode;

			public override SensorMode CurrentMode => currentMode;

			/// <summary>
			/// Rejects modes of any other type and modes that belong to another Sensor5012.
			/// Reconfiguring inside the lock stops a read from running against a half-applied mode.
			/// </summary>
			public override async Task SetCurrentMode(SensorMode mode)
			{
				using (await Lock.LockAsync())
				{
					CheckNotFinished();
					if (!(mode is Mode5012 m) || m.Sensor != this) throw new ArgumentException("Invalid mode", nameof(mode));
					currentMode = m;
					await UpdateConfiguration();
				}
			}

			public override async Task<IReadOnlyList<ReadingResult>> ReadValues()
			{
				using (await Lock.LockAsync())
				{
					// Read the single data set.
					string readings = await QueryDeviceRetry("T\r\n");

					// Break-up the resulting string.
					string[] values = readings.Split(new[] { ',' });
					// Exactly 14 fields are required. The last field still carries the CR LF, but
					// indices only go up to 11, so it is never parsed.
					if (values.Length != 14)
					{
						throw new Errors.InvalidSensorDataException();
					}

					// The timestamp is local time, taken after the reply has arrived.
					return currentMode.ParseResults(values, DateTime.Now);
				}
			}

			private Task<string> QueryDeviceRetry(string command) => QueryDeviceRetryImpl(stream, command);

			/// <summary>
			/// Builds the "G" command from the current mode, the filter and the CCDF limit, sends
			/// it with retries, and sets the power maxima from field 1 of the reply. It takes no
			/// lock itself.
			/// </summary>
			internal async Task UpdateConfiguration()
			{
				int modeN = currentMode.ModeNumber;

				string filterString;
				// The switch value is not used; each case guard compares the chosen ID. A choice
				// with no case here throws InvalidConfigValueException.
				switch (filterValueConfig.Value.ID)
				{
					case var _ when filterValueConfig.Value.ID == FilterValueConfig.ID_10000kHz:
						filterString = "1.00000e+04";
						break;

					case var _ when filterValueConfig.Value.ID == FilterValueConfig.ID_400kHz:
						filterString = "4.00000e+02";
						break;

					case var _ when filterValueConfig.Value.ID == FilterValueConfig.ID_4_5kHz:
						filterString = "4.50000e+00";
						break;

					default:
						throw new Config.InvalidConfigValueException("Filter value is incorrect.");
				}

				string configSettingString = Invariant($"{CommandConfigure},{(char)modeN},0.00000e+00,{filterString},\t,{ccdfLimitConfig.Value:0.00000e+00}{CommandTerminator}");

				// Slow down sending data. Prevents serial port from going unresponsive
				System.Threading.Thread.Sleep(90);

				// Update the configuration settings and retrieve the values back from the sensor.
				string readings = await QueryDeviceRetry(configSettingString);

				// A reply whose field 1 is 100 gives maxPower 100, maxPowerReflected 10 and
				// maxPowerPeak 300. A reply with no second field makes the indexer throw.
				string[] values = readings.Trim().Split(new[] { ',' });
				double power = double.Parse(values[1], CultureInfo.InvariantCulture);

				maxPower = power;
				maxPowerReflected = power / 10.0;
				maxPowerPeak = power * 3.0;
			}

			private async Task ConfigUpdated()
			{
				CheckNotFinished();
				await UpdateConfiguration();
			}

			/// <summary>
			/// Uses the base IsDisposed, so a disposed sensor fails with DeviceFinishedException
			/// before any I/O.
			/// </summary>
			private void CheckNotFinished()
			{
				if (IsDisposed)
				{
					throw new Errors.DeviceFinishedException();
				}
			}

			/// <summary>
			/// Input offset from -300 to 300 dB, fractions allowed. It is held only in memory and
			/// read back through OffsetSettingValue.
			/// </summary>
			private sealed class OffsetConfig : RangedConfig
			{
				private readonly Sensor5012 sensor;

				private decimal configValue = 0;

				public OffsetConfig(Sensor5012 sensor)
				{
					this.sensor = sensor;
				}

				internal decimal ConfigValueInternal => configValue;

				public override string Description => Resources.Configuration_InputOffset_Description;
				public override ConfigID ID => ConfigIDs.InputOffset;
				public override string Name => ConfigNames.InputOffset;
				public override bool InvalidatesDevice => false;
				public override bool IsPersistentConfig => false;

				public override decimal Min => -300;
				public override decimal Max => 300;
				public override bool AllowFraction => true;
				public override NumUnit Unit => UnitKind.DecibelKind.Decibels;

				protected override AsyncLock SensorLock => sensor.Lock;

				protected override decimal ValueInternal { get => configValue; set => configValue = value; }

				/// <summary>
				/// Any change to a setting sends the full "G" command again, with mode, filter and
				/// CCDF limit together.
				/// </summary>
				protected override async Task OnUpdated() => await sensor.UpdateConfiguration();
			}

			private sealed class SmoothingConfig : ChoiceConfig
			{
				public static readonly ChoiceID ID_0 = new ChoiceID("0");
				public static readonly ChoiceID ID_8 = new ChoiceID("8");
				public static readonly ChoiceID ID_16 = new ChoiceID("16");
				public static readonly ChoiceID ID_32 = new ChoiceID("32");
				public static readonly ChoiceID ID_64 = new ChoiceID("64");
				public static readonly ChoiceID ID_128 = new ChoiceID("128");
				private readonly Sensor5012 sensor;

				public SmoothingConfig(Sensor5012 sensor)
				{
					Choices = new Choice[]
						{
							new Choice(ID_0, "0"),
							new Choice(ID_8, "8"),
							new Choice(ID_16, "16"),
							new Choice(ID_32, "32"),
							new Choice(ID_64, "64"),
							new Choice(ID_128, "128"),
						}.AsReadOnly();

					this.sensor = sensor;
					// Defaults to "0", so each reading is returned raw until smoothing is changed.
					ValueInternal = Choices[0];
				}

				protected override AsyncLock SensorLock => sensor.Lock;
				public override ConfigID ID => ConfigIDs.Smoothing;
				public override string Name => ConfigNames.Smoothing;
				public override string Description => Resources.Configuration_Smoothing_Description;
				public override bool InvalidatesDevice => false;
				public override bool IsPersistentConfig => false;
				public override IReadOnlyList<Choice> Choices { get; }
				protected override Choice ValueInternal { get; set; }

				protected override async Task OnUpdated() => await sensor.UpdateConfiguration();
			}

			private sealed class FilterValueConfig : ChoiceConfig
			{
				/// <summary>
				/// These IDs are matched in UpdateConfiguration to the filter text that gets sent;
				/// each one needs a case there.
				/// </summary>
				public static readonly ChoiceID ID_10000kHz = new ChoiceID(ConfigIDs.FilterValue.ID + "_10000kHz");
				public static readonly ChoiceID ID_400kHz = new ChoiceID(ConfigIDs.FilterValue.ID + "_400kHz");
				public static readonly ChoiceID ID_4_5kHz = new ChoiceID(ConfigIDs.FilterValue.ID + "_4_5kHz");
				private readonly Sensor5012 sensor;

				public FilterValueConfig(Sensor5012 sensor)
				{
					Choices = new Choice[]
						{
							new Choice(ID_10000kHz, string.Format(Resources.Configuration_5012_FilterValue_Full, "10000 kHz")),
							new Choice(ID_400kHz, "400 kHz"),
							new Choice(ID_4_5kHz, "4_5 kHz"),
						}.AsReadOnly();

					this.sensor = sensor;
					// Defaults to 10000 kHz, which UpdateConfiguration sends as "1.00000e+04".
					ValueInternal = Choices[0];
				}

				protected override AsyncLock SensorLock => sensor.Lock;
				public override ConfigID ID => ConfigIDs.FilterValue;
				public override string Name => ConfigNames.FilterValue;
				public override string Description => Resources.Configuration_5012_FilterValue_Description;
				public override bool InvalidatesDevice => false;
				public override bool IsPersistentConfig => false;
				public override IReadOnlyList<Choice> Choices { get; }
				protected override Choice ValueInternal { get; set; }

				protected override async Task OnUpdated() => await sensor.UpdateConfiguration();
			}

			private sealed class CCDFLimitConfig : RangedConfig
			{
				private readonly Sensor5012 sensor;

				public CCDFLimitConfig(Sensor5012 sensor)
				{
					this.sensor = sensor;
				}

				protected override AsyncLock SensorLock => sensor.Lock;
				public override ConfigID ID => ConfigIDs.CCDFLimit;
				public override string Name => ConfigNames.CCDFLimit;

				public override string Description => Resources.Configuration_5012_CCDFLimit_Description;
				public override bool InvalidatesDevice => false;
				public override bool IsPersistentConfig => false;

				/// <summary>
				/// Defaults to 150 W within 0–1500 and is sent in the "G" command in exponent form.
				/// </summary>
				protected override decimal ValueInternal { get; set; } = 150;
				public override decimal Max => 1500;
				public override decimal Min => 0;
				public override bool AllowFraction => true;
				public override NumUnit Unit => UnitKind.Power.Watts;

				protected override async Task OnUpdated() => await sensor.UpdateConfiguration();
			}

			private sealed class ZeroCalibrationFunction : IDeviceFunction
			{
				private readonly Sensor5012 sensor;

				public ZeroCalibrationFunction(Sensor5012 sensor) => this.sensor = sensor;

				public DeviceFunctionID ID => DeviceFunctionIDs.ZeroCalibration;
				public string Name => DeviceFunctionNames.ZeroCalibration;

				/// <summary>
				/// Runs under the sensor lock in a fixed order. It sends "U", waits, and drains one
				/// reply. Then it sends "Z" again and again until a reply arrives or the timeout
				/// passes, and finally checks the status.
				/// </summary>
				public async Task Run()
				{
					string response;
					string[] components;
					int statusCode;

					using (await sensor.Lock.LockAsync())
					{
						sensor.CheckNotFinished();

						await SendCommandImpl(sensor.stream, CommandStopTransmission + CommandTerminator);

						await Task.Delay(3000);

						// With () => false, exactly one poll is made. If that poll does not hold a
						// complete CR LF reply, SensorTimeoutException ends Run. An all-zero
						// report ends it with RetryException.
						await ReadCommandResponseImpl(sensor.stream, /* timeout */ () => false);

						// The same TimeoutHandler limits both the outer retry loop and each read's
						// polling, through HasTimedout.
						TimeoutHandler timeout = new TimeoutHandler(120000); // MAGIC
						while (true)
						{
							try
							{
								// After a failure the exception is swallowed and "Z" is sent again
								// while time remains. Once HasTimedout is true, the filter no
								// longer matches and the last error propagates.
								response = await QueryDeviceImpl(sensor.stream, CommandZeroCalibration + CommandTerminator, () => !timeout.HasTimedout);
								break;
							}
							catch (Exception) when (!timeout.HasTimedout)
							{ }
						}

						// Trimming strips the CR LF from the last part. "Z,0,ACK\r\n" succeeds,
						// "Z,2,ACK" throws ZeroCalibrationPowerOverLimitException, and any other
						// status or shape throws ZeroCalibrationException.
						components = response.Split(new[] { ',' }).Select(s => s.Trim()).ToArray();
						if (
							components.Length != 3 ||
							components[0] != CommandZeroCalibration ||
							components[2] != "ACK" ||
							!int.TryParse(components[1], out statusCode) ||
							(statusCode != 0 && statusCode != 2)
						)
						{
							throw new Errors.ZeroCalibrationException();
						}

						if (statusCode != 0)
						{
							throw new Errors.ZeroCalibrationPowerOverLimitException();
						}
					}
				}
			}
		}
	}
}
