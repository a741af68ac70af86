/*
 * Builds a sensor driver from an identification stream by taking the model from the 40-byte
 * identification block and reading the serial one byte at a time from EEPROM. The resulting sensor
 * talks to the device with single-letter commands, each answered by a 4-byte custom float. It
 * keeps a running sum across calls to average forward and reflected power over the chosen
 * smoothing count. Both configs share the sensor's lock through SensorLock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Calrira.SensorLibrary;
using Calrira.SensorLibrary.Config;
using Calrira.SensorLibrary.Sensors.Properties;
using Calrira.Utilities;
using Nito.AsyncEx;

namespace Calrira.SensorLibrary.Sensors
{
    /// <summary>
    /// Accepts only identification streams whose model prefix is listed below; any other stream
    /// yields no sensor.
    /// </summary>
    public class Sensor4020Factory : ISensorFactory
    {
        /// <summary>
        /// Matched by prefix, so an identified model such as "4022X" is accepted and kept whole.
        /// </summary>
        private static readonly IReadOnlyList<string> validIDs 
            = new[] { "4021", "4022", "4023", "4024", "4025", "4027", "4028" }.AsReadOnly();

        /// <summary>
        /// Each command is one ASCII letter sent as a single byte; the device answers with a
        /// fixed-length reply.
        /// </summary>
        private const byte CommandIdentify = (byte)'I';
        private const byte CommandReadForwardPower = (byte)'F';
        private const byte CommandReadReflectedPower = (byte)'R';
        private const byte CommandReadAmbientTemperature = (byte)'T';
        private const byte CommandReadFrequency = (byte)'H';
        private const byte CommandReadEEPROM = (byte)'Z';

        /// <summary>
        /// The serial is read only after the model check passes, so unrecognised devices get no
        /// EEPROM commands.
        /// </summary>
        public async Task<Option<Sensor>> CreateSensor(SensorStream stream)
        {
            if (!(stream is SensorStream.IdentificationSensorStream idStream)) return Option.None<Sensor>();

            var model = ParseModel(idStream.Identification);
            if (!model.HasValue) return Option.None<Sensor>();

            var serial = await ReadSerial(idStream);

            return Option.Some<Sensor>(new Sensor4020(idStream, model.Value, serial));
        }

        /// <summary>
        /// Needs exactly 40 identification bytes; the model is the first 8 bytes up to the first
        /// space, NUL or 0xFF, so "4023" padded with spaces becomes "4023".
        /// </summary>
        private Option<string> ParseModel(byte[] identification)
        {
            if (identification.Length != 40) return Option.None<string>();
            var model = ParseIdentificationValue(identification, 0, 8);
            return validIDs.Any(model.StartsWith) 
                ? Option.Some(model) 
                : Option.None<string>();
        }

        /// <summary>
        /// Returns an empty string when the first byte in the range is already a terminator; bytes
        /// are decoded as UTF-8.
        /// </summary>
        private static  string ParseIdentificationValue(byte[] identification, int index, int count)
        {
            var bytes = identification.Skip(index).Take(count).TakeWhile(IsNotTerminator).ToArray();
            return Encoding.UTF8.GetString(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Reads at most 16 bytes from page 4, addresses 48 to 63, stopping at the first
        /// terminator; if the first byte is a terminator the resource placeholder is returned
        /// instead of an empty string.
        /// </summary>
        private async Task<string> ReadSerial(SensorStream.IdentificationSensorStream stream)
        {
            const int maxSerialChars = 16;
            const int serialStartIndex = 48;
            const int page = 4;

            var serialBytes = new byte[maxSerialChars];
            var serialBytesCount = 0;

            for (var i = 0; i < serialBytes.Length; i++)
            {
                var b = await ReadEEPROM(stream, page, (byte) (serialStartIndex + i));
                if (IsTerminator(b)) break;

                serialBytes[serialBytesCount] = b;
                serialBytesCount++;
            }

            return serialBytesCount != 0
                ? Encoding.UTF8.GetString(serialBytes, 0, serialBytesCount)
                : Resources.SerialUnknown;
        }

        private async Task<byte> ReadEEPROM(SensorStream.IdentificationSensorStream stream, byte page, byte address)
        {
            // Note: Although the main ICD describes the EEPROM reading as Z + address,
            // in reality it is Z + page + address, and page needs to be >= 4 or 5...
            await stream.Write(new[] { CommandReadEEPROM, page, address });
            // The reply is two bytes and only the first is used as the stored byte.
            var bytes = await stream.Read(2);

            return bytes[0];
        }

        private static bool IsNotTerminator(byte value) => !IsTerminator(value);

        /// <summary>
        /// A space ends a value, so any identification or serial text containing a space is cut at
        /// that point.
        /// </summary>
        private static bool IsTerminator(byte value)
        {
            // Unwritten space in the identification space (all bytes FF,
            // including the terminating byte) would count as characters.
            return (value == 32 || value == 0 || value == 255);
        }

        /// <summary>
        /// Exposes one average-power mode with five readings; powers are averaged over the
        /// smoothing count, while match, temperature and frequency are single samples.
        /// </summary>
        private sealed class Sensor4020 : Sensor
        {
            private readonly OffsetConfig offsetConfig;
            private readonly SmoothingConfig smoothingConfig;
            private readonly SensorStream.IdentificationSensorStream stream;
            private readonly double maxPower;
            private readonly double maxFreq;

            /// <summary>
            /// Shared with both config objects so config changes and sensor access can be
            /// serialised on one lock.
            /// </summary>
            private readonly AsyncLock Lock = new AsyncLock();
            private readonly Reading.DoubleReading forwardPowerReading
                = new Reading.DoubleReading(ReadingIDs.ForwardAveragePower, ReadingNames.ForwardAveragePower, UnitKind.Power.Watts);

            private readonly Reading.DoubleReading reflectedPowerReading
                = new Reading.DoubleReading(ReadingIDs.ReflectedAveragePower, ReadingNames.ReflectedAveragePower, UnitKind.Power.Watts);

            private readonly Reading.DoubleReading matchReading
                = new Reading.DoubleReading(ReadingIDs.Match, ReadingNames.Match, UnitKind.Match.ReflectionCoefficient);

            private readonly Reading.DoubleReading temperatureReading
                = new Reading.DoubleReading(ReadingIDs.Temperature, ReadingNames.Temperature, UnitKind.Temperature.Celsius);

            private readonly Reading.DoubleReading frequencyReading
                = new Reading.DoubleReading(ReadingIDs.Frequency, ReadingNames.Frequency, UnitKind.Frequency.Hertz);

            /// <summary>
            /// These persist between ReadValues calls: the number of samples in the current
            /// averaging window and the running forward and reflected power sums.
            /// </summary>
            public int avgIndex;
            public double forwardPowerValue_;
            public double reflectedPowerValue_;

            public Sensor4020(SensorStream.IdentificationSensorStream stream, string model, string serial)
            {
                this.stream = stream;
                offsetConfig = new OffsetConfig(this);
                smoothingConfig = new SmoothingConfig(this);
                // The rated maximum power is bytes 32 to 35 of the identification block, in the
                // same float format as command replies.
                maxPower = BuffToFloat(stream.Identification, 32);
                maxFreq = MaxFrequencyForModel(model);

                Model = model;
                ModelFamily = new ModelFamily("4020");
                Serial = serial;
                FirmwareVersion = ParseIdentificationValue(stream.Identification, 8, 8);

                var activeMode = new SensorMode(ModeIDs.AveragePower, ModeNames.AveragePower, new Reading[]
                {
                    forwardPowerReading, reflectedPowerReading, matchReading, temperatureReading, frequencyReading
                });

                CurrentMode = activeMode;
                Modes = new[] { activeMode }.AsReadOnly<SensorMode>();
                GlobalConfigs = new IEditableConfig[] { offsetConfig, smoothingConfig }.AsReadOnly();
                GlobalConfigsPnP = new IEditableConfig[0];
                GlobalDeviceFunctions = new IDeviceFunction[0];
            }

            public override string Model { get; }
            public override ModelFamily ModelFamily { get; }
            public override string Serial { get; }
            public override string FirmwareVersion { get; }
            public override double OffsetSettingValue => (double)offsetConfig.ConfigValueInternal;
            /// <summary>
            /// Parses the selected choice's name, for example "16" gives 16.
            /// </summary>
            public override int SmoothingSettingValue => int.Parse(smoothingConfig.Value.Name);

            public override bool DataReady { get; set; }

            public override SensorStream Stream => stream;

            public override IReadOnlyList<IEditableConfig> GlobalConfigs { get; }
            public override IReadOnlyList<IEditableConfig> GlobalConfigsPnP { get; }
            public override IReadOnlyList<IDeviceFunction> GlobalDeviceFunctions { get; }

            public override IReadOnlyList<SensorMode> Modes { get; }
            public override SensorMode CurrentMode { get; }
            /// <summary>
            /// There is only one mode, so switching does nothing.
            /// </summary>
            public override Task SetCurrentMode(SensorMode mode) => Task.FromResult(0);

            /// <summary>
            /// With smoothing 8, calls one to seven return the single current sample with DataReady
            /// false, and the eighth returns the mean of the eight samples with DataReady true and
            /// restarts the window. With smoothing 0, avgIndex reaches 1 &gt;= 0 on every call, so
            /// raw values come back with DataReady true each time.
            /// </summary>
            public override async Task<IReadOnlyList<ReadingResult>> ReadValues()
            {
                DataReady = false;
                // Sums are cleared only at the start of a window, so a partially filled window
                // carries over to the next call.
                if(avgIndex==0){
                    forwardPowerValue_ = 0.0;
                    reflectedPowerValue_ = 0.0;
                }
                var time = DateTime.Now;
                // Commands are awaited one after another so each 4-byte reply is read right after
                // its own command.
                var forwardPowerValue = CalculatePowerReading(await ReadValueFromCommand(CommandReadForwardPower));
                var reflectedPowerValue = CalculatePowerReading(await ReadValueFromCommand(CommandReadReflectedPower));
                var tempValue = await ReadValueFromCommand(CommandReadAmbientTemperature);
                var freqValue = await ReadValueFromCommand(CommandReadFrequency);
                // Match uses this call's raw powers, not the averaged ones.
                var matchValue = CommonOperations.CalculateMatchReflectionCoeff(forwardPowerValue, reflectedPowerValue);

                avgIndex++;
                forwardPowerValue_ += forwardPowerValue;
                reflectedPowerValue_ += reflectedPowerValue;

                if(avgIndex >= SmoothingSettingValue){
                    if (SmoothingSettingValue > 0)
                    {
                        // Example: forward sum 40 W over 8 samples gives 5 W.
                        forwardPowerValue = forwardPowerValue_/avgIndex* (1.0);
                        reflectedPowerValue = reflectedPowerValue_/avgIndex* (1.0);
                    }
                    DataReady = true;   //record the smoothened Data
                    avgIndex = 0;
                }

                // Scale limits per reading: forward uses the rated maximum power, reflected a
                // tenth of it, match 1, temperature 50, and frequency the model's maximum.
                return new ReadingResult[]
                {
                    new ReadingResult.DoubleResult(forwardPowerReading, forwardPowerValue, maxPower, time),
                    new ReadingResult.DoubleResult(reflectedPowerReading, reflectedPowerValue, maxPower / 10, time),
                    new ReadingResult.DoubleResult(matchReading, matchValue, 1, time),
                    new ReadingResult.DoubleResult(temperatureReading, tempValue, 50, time),
                    new ReadingResult.DoubleResult(frequencyReading, freqValue, maxFreq, time)
                };
            }

            private async Task<double> ReadValueFromCommand(byte command)
            {
                await stream.Write(new[] { command });
                return await ReadFloat();
            }

            /// <summary>
            /// The raw value is squared, so raw 3 and raw -3 both give 9; a NaN result fails the
            /// &gt;= 0 test and becomes 0.
            /// </summary>
            private double CalculatePowerReading(double value) => CommonOperations.AdjustPowerReading(value * value);

            private async Task<double> ReadFloat()
            {
                var buff = await stream.Read(4);
                return BuffToFloat(buff);
            }

            /// <summary>
            /// Byte 0 is a signed exponent and bytes 1 to 3 a signed 24-bit mantissa, with byte 1
            /// sign-extended; value = mantissa * 2^(exp - 23). Example: 03 40 00 00 gives 2^22 *
            /// 2^-20 = 4.
            /// </summary>
            private double BuffToFloat(byte[] buff, int index = 0)
            {
                double Exp = (sbyte)buff[index];
                double Frac = (sbyte)buff[index + 1] << 16 | buff[index + 2] << 8 | buff[index + 3];
                return Math.Pow(2, Exp - 23) * Frac;
            }

            /// <summary>
            /// Exact string match; a prefix-matched model with extra characters falls to the 3e9
            /// default, while "4025" gives 2.5e6.
            /// </summary>
            private static double MaxFrequencyForModel(string model)
            {
                switch (model)
                {
                    case "4021": return 32e6;
                    case "4022": return 1e9;
                    case "4023": return 3e9;
                    case "4024": return 32e6;
                    case "4025": return 2.5e6;
                    case "4027": return 170e6;
                    case "4028": return 30e6;
                    default: return 3e9;
                }
            }

            /// <summary>
            /// Holds a -300 to 300 dB offset only in this object, as decimal; nothing here sends it
            /// to the device, and OnUpdated does nothing.
            /// </summary>
            private sealed class OffsetConfig : RangedConfig
            {
                private readonly Sensor4020 sensor;

                private decimal configValue;

                public OffsetConfig(Sensor4020 sensor)
                {
                    this.sensor = sensor;
                }

                // ReSharper disable once InconsistentNaming
                internal decimal ConfigValueInternal => configValue;

                public override string Description => Resources.Configuration_InputOffset_Description;
                public override ConfigID ID => ConfigIDs.InputOffset;
                public override string Name => ConfigNames.InputOffset;
                public override bool InvalidatesDevice => false;
                public override bool IsPersistentConfig => false;
                public override decimal Min => new decimal(-300);
                public override decimal Max => new decimal(300);
                public override bool AllowFraction => true;
                public override NumUnit Unit => UnitKind.DecibelKind.Decibels;

                protected override AsyncLock SensorLock => sensor.Lock;

                protected override decimal ValueInternal
                {
                    get => configValue;
                    set => configValue = value;
                }

                protected override Task OnUpdated() => Task.FromResult(0);
            }

            /// <summary>
            /// Offers six averaging counts whose names are parsed as integers by
            /// SmoothingSettingValue; changes are kept locally and not sent to the device.
            /// </summary>
            private sealed class SmoothingConfig : ChoiceConfig
            {
                public static readonly ChoiceID ID_0 = new ChoiceID(@"0");
                public static readonly ChoiceID ID_8 = new ChoiceID(@"8");
                public static readonly ChoiceID ID_16 = new ChoiceID(@"16");
                public static readonly ChoiceID ID_32 = new ChoiceID(@"32");
                public static readonly ChoiceID ID_64 = new ChoiceID(@"64");
                public static readonly ChoiceID ID_128 = new ChoiceID(@"128");

                private readonly Sensor4020 sensor;

                public SmoothingConfig(Sensor4020 sensor)
                {
                    Choices = new[]
                    {
                        new Choice(ID_0, @"0"),
                        new Choice(ID_8, @"8"),
                        new Choice(ID_16, @"16"),
                        new Choice(ID_32, @"32"),
                        new Choice(ID_64, @"64"),
                        new Choice(ID_128, @"128"),
                    }.AsReadOnly();
                    this.sensor = sensor;
                    // Defaults to "0", which returns unaveraged readings with DataReady true on
                    // every call.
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

                protected override Task OnUpdated() => Task.FromResult(0);
            }
        }
    }
}
