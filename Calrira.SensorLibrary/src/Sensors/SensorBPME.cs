/*
 * Recognises a power monitor from its 40-byte identification block, reads its settings and wraps
 * it as a Sensor that reports forward and reflected power, match, alarm status and temperature.
 * The factory talks to the device by writing one-character commands and reading fixed-length
 * replies. It collects the results into a BPMEConfig value and hands that to the SensorBPME
 * constructor. The sensor's nested config classes read and edit fields of that one config, then
 * send the matching command in OnUpdated. ReadValues and the reset function take the sensor's
 * AsyncLock, and every config exposes the same lock through SensorLock.
 */
using Calrira.SensorLibrary.Config;
using Calrira.SensorLibrary.Errors;
using Calrira.SensorLibrary.Sensors.Properties;
using Calrira.Utilities;
using Nito.AsyncEx;
using Calrira.SensorLibrary;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Calrira.SensorLibrary.Sensors
{
    /// <summary>
    /// Yields a SensorBPME only for an identification stream whose identification block passes
    /// IsValidBPME; in every other case CreateSensor returns an empty Option.
    /// </summary>
    public class SensorBPMEFactory : ISensorFactory
    {
        /// <summary>
        /// The queries run in a fixed order, each a single command byte followed by a Read of a set
        /// number of bytes. Every reply is consumed by an exact count, so a wrong count would leave
        /// bytes in the stream and shift the replies after it. None of these queries takes the
        /// sensor lock, because the sensor object does not exist yet.
        /// </summary>
        public async Task<Option<Sensor>> CreateSensor(SensorStream stream)
        {
            // Only identification streams carry the block that IsValidBPME inspects and SensorBPME
            // later slices for model and firmware text.
            if (!(stream is SensorStream.IdentificationSensorStream idStream))
            {
                return Option.None<Sensor>();
            }
            if (!IsValidBPME(idStream))
            {
                return Option.None<Sensor>();
            }
            // there's no exact command for the sensor's full-scale power...we'll just assume that we can
            // divine it from the VSWR trip point, which, if I understand correctly, determines the full
            // scale power. Do so without actually altering the sensor's settings.
            await idStream.Write(new byte[] { (byte)'7' });
            // The '7' reply is treated as raw bytes, not text: the trip point is at offsets 2 and
            // 3 with the high byte first, and a power-of-ten exponent is at offset 5.
            var res = await idStream.Read(9);
            // Example: bytes 0x01 and 0xF4 give 256 + 244 = 500.
            uint vswrTripPointInt = (uint)res[2] << 8 | res[3];
            uint powerExponent = res[5];
            ulong fullScalePowerInt = vswrTripPointInt;
            // Multiplies by ten once per exponent step, so 500 with an exponent of 2 becomes
            // 50000, and an exponent of zero leaves the value unchanged.
            for (; powerExponent > 0; powerExponent--)
            {
                fullScalePowerInt *= 10UL;
            }
            // figure out the scaling factor to convert the sensor's units to watts, and hence to our
            // standard internal watts unit
            double readingFactor;
            // The factor is picked by magnitude: below 1000 gives 0.001, below 1000000 gives 1.0,
            // below 1000000000 gives 1000.0, otherwise 1000000.0. The 50000 example lands in the
            // second branch, so readings are multiplied by 1.0.
            if (fullScalePowerInt < 1000UL)
            {
                // units are mW, even though sensor manual/data sheet doesn't explicitly state so
                readingFactor = 0.001;
            }
            else if (fullScalePowerInt < 1000000UL)
            {
                // units are watts
                readingFactor = 1.0;
            }
            else if (fullScalePowerInt < 1000000000UL)
            {
                // units are kW
                readingFactor = 1000.0;
            }
            else
            {
                // units are MW
                readingFactor = 1000000.0;
            }
            // Filled field by field from the replies below, then passed to the sensor by value, so
            // the sensor keeps its own copy.
            var config = new BPMEConfig();
            // get parameter bits
            await idStream.Write(new byte[] { (byte)'B' });
            res = await idStream.Read(6);
            // The first four reply characters are one hexadecimal word. For example, "00A8" parses
            // to 0x00A8, which has the MasterAlarmEnable, AlarmOnLowPowerEnable and
            // PowerUpAlarmState bits set.
            config.parameterBits = ushort.Parse(Encoding.UTF8.GetString(res, 0, 4), NumberStyles.AllowHexSpecifier);
            // VSWR trip point
            await idStream.Write(new byte[] { (byte)'8' });
            res = await idStream.Read(6);
            // Only the single hex character at offset 2 is used. It becomes an index into
            // VSWRTripPointConfig.Choices, so 'A' gives 10, the "2.3" entry.
            config.vswrTripPoint = int.Parse(((char)res[2]).ToString(), NumberStyles.AllowHexSpecifier);
            // low power alarm level
            await idStream.Write(new byte[] { (byte)'D' });
            res = await idStream.Read(10);
            // Five decimal digits start at offset 2. Bit 15 is masked off because
            // PowerAlarmLevelConfigBase.OnUpdated uses it as the enable flag, so "49152" (0x8000 |
            // 16384) leaves 16384.
            config.lowPowerAlarmLevelADC = (ushort)(ushort.Parse(Encoding.UTF8.GetString(res, 2, 5)) & 0x7fff); // clear MSB
            // high power alarm level
            await idStream.Write(new byte[] { (byte)'L' });
            res = await idStream.Read(10);
            // Same layout and masking as the low-power level, answered to the 'L' query.
            config.highPowerAlarmLevelADC = (ushort)(ushort.Parse(Encoding.UTF8.GetString(res, 2, 5)) & 0x7fff); // clear MSB
            // DAC gains
            await idStream.Write(new byte[] { (byte)'K' });
            res = await idStream.Read(7);
            // The two gains are kept as raw reply bytes and never parsed. The DAC gain configs
            // compare them with the first character of a choice name such as '4', so the code
            // expects ASCII digits here.
            config.dacGainForward = res[2];
            config.dacGainReflected = res[3];
            // VSWR alarm on zero power
            await idStream.Write(new byte[] { (byte)'Q' });
            res = await idStream.Read(6);
            // A single decimal digit at offset 2, where any nonzero digit means enabled.
            config.vswrAlarmOnZeroEnable = int.Parse(((char)res[2]).ToString()) != 0;

            // The scale factor and the unscaled full-scale integer travel separately, and the
            // constructor divides the integer by 1000.
            return Option.Some<Sensor>(new SensorBPME(idStream, readingFactor, fullScalePowerInt, config));
        }

        // The documentation for telling a BPME apart from other sensors seems to be quite
        // non-robust. Data sheets say that model names of BPME-compatible sensors begin with
        // "BPMon", however our 4530A sensor, which seems to be EEPROM compatible with a BPME at
        // first observation, uses "SWRMON" instead. We'll just go with matching the model prefix...
        private bool IsValidBPME(SensorStream.IdentificationSensorStream stream)
        {
            // Accepts the stream only when the identification block is exactly 40 bytes long and
            // its model field starts with one of the two accepted prefixes.
            byte[] identification = stream.Identification;

            // the identification should be exactly 40 bytes long, per BPMEs
            if (identification.Length != 40)
            {
                return false;
            }

            // the model string is at the very beginning and is 8 bytes long -- read the string
            // out and see if it matches a BPM
            int modelStrLength = Math.Min(8, identification.IndexWhere(IsTerminator));
            // The model field ends at the first terminator byte or after 8 bytes, whichever comes
            // first. So "BPMon 12" yields "BPMon", and a field whose first terminator lies at
            // index 8 or later is read as its full 8 bytes.
            string modelStr = Encoding.UTF8.GetString(identification, 0, modelStrLength);
            // StartsWith is called without a StringComparison, so it uses the current culture's
            // case-sensitive comparison.
            return modelStr.StartsWith("BPMon") || modelStr.StartsWith("SWRMON");
        }

        /// <summary>
        /// Space, NUL and 0xFF all end the model field, so padding made of any of them is cut off
        /// before the prefix test.
        /// </summary>
        private bool IsTerminator(byte value)
        {
            // see https://en.wikipedia.org/wiki/ASCII and https://en.wikipedia.org/wiki/Control_character
            // for list of control / control-representing characters. terminate -upon- encountering a
            // terminator character.
            return value == 0x20 /* space */ ||
                value == 0x00 /* NUL */ ||
                value == 0xff;
        }


        // BPME specific config
        private struct BPMEConfig
        {
            /// <summary>
            /// Flag word read with the 'B' query. The boolean configs flip single bits of it
            /// through SetParameterBitFlag, using the masks in ParameterBitFlags.
            /// </summary>
            public ushort parameterBits;
            /// <summary>
            /// Index 0 to 12 into VSWRTripPointConfig.Choices, equal to the value of the device's
            /// hex digit.
            /// </summary>
            public int vswrTripPoint;
            /// <summary>
            /// Alarm levels on the 0 to 32767 scale with the enable bit stripped;
            /// PowerAlarmLevelConfigBase converts them to and from watts.
            /// </summary>
            public ushort lowPowerAlarmLevelADC;
            public ushort highPowerAlarmLevelADC;
            /// <summary>
            /// ASCII digit bytes as received from the 'K' query and sent back with 'J'.
            /// </summary>
            public byte dacGainForward;
            public byte dacGainReflected;
            public bool vswrAlarmOnZeroEnable;

            /// <summary>
            /// True only when every bit of the mask is set. With parameterBits 0x00A8, mask 0x0008
            /// returns true and mask 0x0004 returns false.
            /// </summary>
            public bool GetParameterBitFlag(ushort mask)
            {
                return (parameterBits & mask) == mask;
            }

            public void SetParameterBitFlag(ushort mask, bool value)
            {
                if (value)
                {
                    parameterBits |= mask;
                }
                else
                {
                    // The complement is cast back to ushort because ~ on a ushort yields an int.
                    // For example, clearing 0x0008 from 0x00A8 leaves 0x00A0.
                    parameterBits &= (ushort)~(mask);
                }
            }
        }

        /// <summary>
        /// Live sensor built from the identification stream and the factory's config. It owns the
        /// reading descriptors, the single operating mode, the twelve editable configs and the
        /// alarm reset function.
        /// </summary>
        private class SensorBPME : Sensor
        {
            private readonly SensorStream.IdentificationSensorStream stream;
            private readonly double readingFactor;
            private readonly decimal fullScalePowerDec;
            private readonly double fullScalePower;
            private readonly double fullScalePowerReflected;
            /// <summary>
            /// A mutable field of struct type. The nested configs assign through bpme.config.field
            /// and call SetParameterBitFlag on it in place; if this became readonly or a property,
            /// those edits would stop compiling or would change only a copy.
            /// </summary>
            private BPMEConfig config;
            /// <summary>
            /// ReadValues and ResetAlarmDeviceFunction hold this lock across each command and its
            /// reply, and every config exposes the same instance as SensorLock.
            /// </summary>
            private readonly AsyncLock Lock = new AsyncLock();

            /// <summary>
            /// Reading descriptors are created once per sensor and shared by BPMEMode and by every
            /// ReadValues result, which pairs its values with them.
            /// </summary>
            private readonly Reading.DoubleReading forwardPowerReading = new Reading.DoubleReading(ReadingIDs.ForwardAveragePower, ReadingNames.ForwardAveragePower, UnitKind.Power.Watts);
            private readonly Reading.DoubleReading reflectedPowerReading = new Reading.DoubleReading(ReadingIDs.ReflectedAveragePower, ReadingNames.ReflectedAveragePower, UnitKind.Power.Watts);
            private readonly Reading.DoubleReading matchReading = new Reading.DoubleReading(ReadingIDs.Match, ReadingNames.Match, UnitKind.Match.ReflectionCoefficient);
            private readonly Reading.StringReading alarmStatusReading = new Reading.StringReading(ReadingIDs.PowerAlarmStatus, ReadingNames.PowerAlarmStatus);
            private readonly Reading.DoubleReading temperatureReading = new Reading.DoubleReading(ReadingIDs.Temperature, ReadingNames.Temperature, UnitKind.Temperature.Celsius);
            private readonly SensorMode mode;

            public SensorBPME(SensorStream.IdentificationSensorStream stream, double readingFactor, ulong fullScalePowerInt, BPMEConfig config)
            {
                this.stream = stream;
                this.readingFactor = readingFactor;
                // Full scale is the factory's integer divided by 1000, so 50000 gives 50, which
                // the alarm-level configs treat as watts. The decimal copy feeds the alarm-level
                // arithmetic.
                fullScalePowerDec = fullScalePowerInt / 1000M;
                fullScalePower = fullScalePowerInt / 1000.0;
                // 5 in the 50000 example.
                fullScalePowerReflected = fullScalePower / 10.0; // reflected power is accurate to 10% of full scale
                this.config = config;

                // Model is the first 8 identification bytes including any padding, unlike the
                // trimmed string that IsValidBPME tests; firmware is the next 8 bytes.
                string modelName = Encoding.UTF8.GetString(stream.Identification, 0, 8);
                Model = modelName;
                // The connection description is appended in parentheses only when it is not null.
                Name = (stream.ConnectionDescription == null ? modelName : (modelName + " (" + stream.ConnectionDescription + ")"));
                FirmwareVersion = Encoding.UTF8.GetString(stream.Identification, 8, 8);

                mode = new BPMEMode(this);
                Modes = new[] { mode }.AsReadOnly();
                // Each config receives this sensor so it can edit config and reach stream and
                // Lock.
                GlobalConfigs = new IEditableConfig[] {
                    new AlarmSenseConfig(this),
                    new AlarmEnableConfig(this),
                    new VSWRTripPointConfig(this),
                    new LowPowerAlarmEnabledConfig(this),
                    new LowPowerAlarmLevelConfig(this),
                    new HighPowerAlarmEnabledConfig(this),
                    new HighPowerAlarmLevelConfig(this),
                    new DacGainForwardConfig(this),
                    new DacGainReflectedConfig(this),
                    new AlarmLatchConfig(this),
                    new VSWRAlarmOnZeroConfig(this),
                    new PowerUpAlarmEnableConfig(this),
                };
                GlobalConfigsPnP = new IEditableConfig[0];
                GlobalDeviceFunctions = new IDeviceFunction[]
                {
                    new ResetAlarmDeviceFunction(this)
                }.AsReadOnly();
            }

            public override string Name { get; }
            public override string Model { get; }
            public override ModelFamily ModelFamily { get { return new ModelFamily("ACMBPME"); } }
            /// <summary>
            /// No serial-number query is made, so a fixed resource string is reported.
            /// </summary>
            public override string Serial { get { return Resources.SerialUnknown; } }
            public override string FirmwareVersion { get; }
            /// <summary>
            /// OffsetSettingValue and SmoothingSettingValue are never assigned, so they stay 0.
            /// </summary>
            public override double OffsetSettingValue { get; }
            public override int SmoothingSettingValue { get; }
            public override bool DataReady { get; set; }
            public override SensorStream Stream { get { return stream; } }
            public override IReadOnlyList<SensorMode> Modes { get; }
            public override IReadOnlyList<IEditableConfig> GlobalConfigs { get; }
            public override IReadOnlyList<IEditableConfig> GlobalConfigsPnP { get; }
            public override IReadOnlyList<IDeviceFunction> GlobalDeviceFunctions { get; }
            public override SensorMode CurrentMode { get { return mode; } }

            /// <summary>
            /// There is only one mode, so switching only checks disposal and completes without any
            /// device traffic.
            /// </summary>
            public override async Task SetCurrentMode(SensorMode mode)
            {
                CheckNotFinished();

                await Task.FromResult<object>(null);
            }

            /// <summary>
            /// Looks at the status character of a 'T' reply. When it is 'R', it sends 'Z', consumes
            /// the one-byte reply and returns true so ReadValues repeats the hold; for any other
            /// character it sends nothing.
            /// </summary>
            private async Task<bool> ResetReadingMode(byte[] res)
            {
                if (res[11] == (byte)'R')
                {
                    await WriteSimpleCommand('Z');
                    await stream.Read(1);
                    return true;
                }
                return false;
            }

            // important note: the device will fail to respond to query commands while it's
            // in the middle of re-zeroing/calibrating itself in response to physical conditions,
            // such as a temperature change. There seems to be a heuristic to do so automatically,
            // but there's also an "Auto Adjust | Test" button on the front panel to force recalibration,
            // and sometimes it seems to work better. Not really clear on how to send/know which is better at
            // which time, but anyway.
            public override async Task<IReadOnlyList<ReadingResult>> ReadValues()
            {
                // Disposal is checked before waiting for the lock, so a disposed sensor throws
                // DeviceFinishedException without touching the stream.
                CheckNotFinished();
                using (await Lock.LockAsync())
                {
                    // Repeats for as long as ResetReadingMode sees 'R'; every other pass returns
                    // from inside the loop.
                    while (true)
                    {
                        await WriteSimpleCommand('T'); // instruct device to hold all its readings to make sure we read a consistent set of values
                        // The 16-byte hold reply has forward power text at offsets 0 to 4,
                        // reflected power text at 6 to 10, and the alarm status character at 11.
                        byte[] res = await stream.Read(16);
                        if (await ResetReadingMode(res))
                        {
                            continue;
                        }
                        // the read timestamp needs to be as accurate as possible
                        var timestamp = DateTime.Now;
                        // release hold on the device
                        await WriteSimpleCommand('H');
                        // Releasing the hold with 'H' returns 8 bytes, whose first five characters
                        // are the temperature ADC value.
                        byte[] tempRes = await stream.Read(8);

                        double tempReadingADC = CommonOperations.ParseDoubleOrNaN(Encoding.UTF8.GetString(tempRes, 0, 5));
                        // Both parsed power values are multiplied by readingFactor, so a parsed
                        // 12.5 with factor 0.001 is reported as 0.0125 W.
                        double forwardPower = CommonOperations.ParseDoubleOrNaN(Encoding.UTF8.GetString(res, 0, 5)) * readingFactor;
                        double reflectedPower = CommonOperations.ParseDoubleOrNaN(Encoding.UTF8.GetString(res, 6, 5)) * readingFactor;
                        double match = CommonOperations.CalculateMatchReflectionCoeff(forwardPower, reflectedPower);
                        string alarmStatus;
                        ReadingStatus alarmStatusReadingStatus;
                        // A space in the status position means no alarm. Every other character,
                        // including any that ResetReadingMode did not act on, is reported as
                        // Alarm.
                        if (res[11] == (byte)' ')
                        {
                            alarmStatus = Resources.AlarmMessage_OK;
                            alarmStatusReadingStatus = ReadingStatus.Normal;
                        }
                        else
                        {
                            // we don't currently distinguish between the types of alarms and the status of each one
                            alarmStatus = Resources.AlarmMessage_Alarmed;
                            alarmStatusReadingStatus = ReadingStatus.Alarm;
                        }

                        // All five results share one timestamp. The third argument of the double
                        // results is fullScalePower, fullScalePowerReflected, 1.0 for match and
                        // 50.0 for temperature.
                        return new ReadingResult[]
                        {
                            new ReadingResult.DoubleResult(forwardPowerReading, forwardPower, fullScalePower, timestamp, ReadingStatus.Normal),
                            new ReadingResult.DoubleResult(reflectedPowerReading, reflectedPower, fullScalePowerReflected, timestamp, ReadingStatus.Normal),
                            new ReadingResult.DoubleResult(matchReading, match, 1.0, timestamp, ReadingStatus.Normal),
                            new ReadingResult.StringResult(alarmStatusReading, alarmStatus, timestamp, alarmStatusReadingStatus),
                            new ReadingResult.DoubleResult(temperatureReading, ConvertTempReadingToDegC(tempReadingADC), 50.0, timestamp, ReadingStatus.Normal),
                        };
                    }
                }
            }

            // note: this is not accurate. apparently something with compensating for temperatures around -20 C is
            // off, and we'll report about 3C higher than the actual temperature in that case. however, I don't currently
            // have a way of verifying conversions at lower temperatures...
            private static double ConvertTempReadingToDegC(double tempADC)
            {
                // Divides the ADC count by 87 to get kelvin and subtracts 273.15. For example,
                // 25000 gives 287.36 K, about 14.21 °C.
                return tempADC / 87.0 - 273.15;
            }

            /// <summary>
            /// Sends one ASCII command byte and reads nothing; each caller then reads the reply
            /// length that its command produces.
            /// </summary>
            private async Task WriteSimpleCommand(char ch)
            {
                await stream.Write(new byte[] { (byte)ch });
            }

            /// <summary>
            /// Called by SetCurrentMode and ReadValues; the configs and the reset function do not
            /// call it.
            /// </summary>
            private void CheckNotFinished()
            {
                if (IsDisposed)
                {
                    throw new DeviceFinishedException();
                }
            }

            private class BPMEMode : SensorMode
            {
                /// <summary>
                /// Exposes the five shared reading descriptors, with no mode-specific configs or
                /// device functions.
                /// </summary>
                public BPMEMode(SensorBPME bpme) : base(
                    ModeIDs.AveragePower,
                    ModeNames.AveragePower,
                    new Reading[] { bpme.forwardPowerReading, bpme.reflectedPowerReading, bpme.matchReading, bpme.alarmStatusReading, bpme.temperatureReading }.AsReadOnly(),
                    new IEditableConfig[0],
                    new IDeviceFunction[0])
                { }
            }

            // boolean BPME specific config
            private abstract class BPMEBooleanConfig : BooleanConfig
            {
                /// <summary>
                /// Every boolean config persists on the device and never invalidates the sensor.
                /// BoolValueAsAsciiByte supplies the '1' or '0' argument byte their commands take.
                /// </summary>
                public override sealed bool IsPersistentConfig => true;
                public override bool InvalidatesDevice => false;

                protected byte BoolValueAsAsciiByte => BoolValue ? (byte)'1' : (byte)'0';
            }

            // base class for low and high power alarm level configs, which are a bit special
            private abstract class PowerAlarmLevelConfigBase : RangedConfig
            {
                /// <summary>
                /// Shared by the low and high alarm levels. The value is in watts from 0 to full
                /// scale, stored as a count from 0 to 32767, and written with bit 15 carrying the
                /// matching enable flag.
                /// </summary>
                protected readonly SensorBPME bpme;
                protected abstract ushort ADCValue { get; set; }
                protected abstract bool IsEnabledFlag { get; }
                protected abstract string WriteCommand { get; }

                public PowerAlarmLevelConfigBase(SensorBPME bpme)
                {
                    this.bpme = bpme;
                }

                public override sealed bool IsPersistentConfig => true;
                public override sealed bool InvalidatesDevice => false;
                public override sealed decimal Min => decimal.Zero;
                /// <summary>
                /// Max follows the device's full scale, so on a 50 W unit the range is 0 to 50.
                /// </summary>
                public override sealed decimal Max => bpme.fullScalePowerDec;
                public override sealed bool AllowFraction => true;
                public override sealed NumUnit Unit => UnitKind.Power.Watts;

                protected override sealed AsyncLock SensorLock => bpme.Lock;

                protected ushort WattsToAdcPowerLevel(decimal wattsPower)
                {
                    // Scales watts to the 15-bit count and rounds with decimal's default to-even
                    // rule. For example, 25 W on a 50 W unit is 16383.5, which rounds to 16384.
                    return (ushort)Math.Round(wattsPower * 32767M / bpme.fullScalePowerDec);
                }

                /// <summary>
                /// Converts back and truncates to three decimal places: 16384 on a 50 W unit is
                /// 25.00076 and becomes 25.000. A round trip through WattsToAdcPowerLevel can
                /// therefore differ slightly from the watts entered.
                /// </summary>
                protected decimal AdcPowerLevelToWatts(ushort adcPower)
                {
                    // for whatever reason, adcPower seems to read as a whole number of W?? so we truncate to 3 sig figs
                    return decimal.Truncate(adcPower * bpme.fullScalePowerDec / 32767M * 1000M) / 1000M;
                }

                /// <summary>
                /// Reads and writes both go through ADCValue, so the stored config holds the count
                /// and never the watts figure.
                /// </summary>
                protected override decimal ValueInternal
                {
                    get
                    {
                        return AdcPowerLevelToWatts(ADCValue);
                    }
                    set
                    {
                        ADCValue = WattsToAdcPowerLevel(value);
                    }
                }

                protected override sealed async Task OnUpdated()
                {
                    // alarm is set by telling the  'E'-command whether or not it's enabled in the upper bit, rather than with a
                    // separate command.
                    ushort fullAdc = (ushort)((IsEnabledFlag ? (1 << 15) : 0) | ADCValue);
                    // Writes the command letter and five zero-padded digits. Enabled with count
                    // 16384 sends "E49152", and disabled with count 100 sends "E00100". The enable
                    // bit comes from parameterBits, so every level write also resends that flag.
                    await bpme.stream.Write(Encoding.UTF8.GetBytes(WriteCommand + fullAdc.ToString("00000", CultureInfo.InvariantCulture)));
                    // The 10-byte reply is read and discarded so the next reply starts at its own
                    // first byte.
                    await bpme.stream.Read(10);
                }
            }

            /// <summary>
            /// Edits the AlarmRelaySense bit locally, then sends '5' with '1' or '0' and drops the
            /// 6-byte reply.
            /// </summary>
            private sealed class AlarmSenseConfig : BPMEBooleanConfig
            {
                private readonly SensorBPME bpme;

                public AlarmSenseConfig(SensorBPME bpme)
                {
                    this.bpme = bpme;
                }

                public override ConfigID ID => new ConfigID("Configuration.AlarmSense");

                public override string Name => Resources.Configuration_BPME_AlarmSense;

                public override string Description => Resources.Configuration_BPME_AlarmSense_Description;

                protected override AsyncLock SensorLock => bpme.Lock;

                protected override bool BoolValue
                {
                    get
                    {
                        return bpme.config.GetParameterBitFlag(ParameterBitFlags.AlarmRelaySense);
                    }
                    set
                    {
                        bpme.config.SetParameterBitFlag(ParameterBitFlags.AlarmRelaySense, value);
                    }
                }

                protected override async Task OnUpdated()
                {
                    await bpme.stream.Write(new byte[] { (byte)'5', BoolValueAsAsciiByte });
                    await bpme.stream.Read(6);
                }
            }

            /// <summary>
            /// Same pattern as AlarmSenseConfig, using the MasterAlarmEnable bit and command '6'.
            /// </summary>
            private sealed class AlarmEnableConfig : BPMEBooleanConfig
            {
                private readonly SensorBPME bpme;

                public AlarmEnableConfig(SensorBPME bpme)
                {
                    this.bpme = bpme;
                }

                public override ConfigID ID => new ConfigID("Configuration.AlarmEnable");

                public override string Name => Resources.Configuration_BPME_AlarmEnable;

                public override string Description => Resources.Configuration_BPME_AlarmEnable_Description;

                protected override AsyncLock SensorLock => bpme.Lock;

                protected override bool BoolValue
                {
                    get
                    {
                        return bpme.config.GetParameterBitFlag(ParameterBitFlags.MasterAlarmEnable);
                    }
                    set
                    {
                        bpme.config.SetParameterBitFlag(ParameterBitFlags.MasterAlarmEnable, value);
                    }
                }

                protected override async Task OnUpdated()
                {
                    await bpme.stream.Write(new byte[] { (byte)'6', BoolValueAsAsciiByte });
                    await bpme.stream.Read(6);
                }
            }

            /// <summary>
            /// Thirteen VSWR trip points from 1.3 to 2.5 in 0.1 steps. The stored index is both the
            /// list position and the hex digit the device uses.
            /// </summary>
            private sealed class VSWRTripPointConfig : ChoiceConfig
            {
                private readonly SensorBPME bpme;
                public override IReadOnlyList<Choice> Choices { get; } = new Choice[]
                {
                    new Choice(new ChoiceID("Configuration.VSWRTripPoint_1_3"), "1.3"),
                    new Choice(new ChoiceID("Configuration.VSWRTripPoint_1_4"), "1.4"),
                    new Choice(new ChoiceID("Configuration.VSWRTripPoint_1_5"), "1.5"),
                    new Choice(new ChoiceID("Configuration.VSWRTripPoint_1_6"), "1.6"),
                    new Choice(new ChoiceID("Configuration.VSWRTripPoint_1_7"), "1.7"),
                    new Choice(new ChoiceID("Configuration.VSWRTripPoint_1_8"), "1.8"),
                    new Choice(new ChoiceID("Configuration.VSWRTripPoint_1_9"), "1.9"),
                    new Choice(new ChoiceID("Configuration.VSWRTripPoint_2_0"), "2.0"),
                    new Choice(new ChoiceID("Configuration.VSWRTripPoint_2_1"), "2.1"),
                    new Choice(new ChoiceID("Configuration.VSWRTripPoint_2_2"), "2.2"),
                    new Choice(new ChoiceID("Configuration.VSWRTripPoint_2_3"), "2.3"),
                    new Choice(new ChoiceID("Configuration.VSWRTripPoint_2_4"), "2.4"),
                    new Choice(new ChoiceID("Configuration.VSWRTripPoint_2_5"), "2.5"),
                }.AsReadOnly();

                public VSWRTripPointConfig(SensorBPME bpme)
                {
                    this.bpme = bpme;
                }

                public override bool IsPersistentConfig => true;
                public override bool InvalidatesDevice => false;
                public override ConfigID ID => new ConfigID("Configuration.VSWRTripPoint");

                public override string Name => Resources.Configuration_BPME_VSWRTripPoint;

                public override string Description => Resources.Configuration_BPME_VSWRTripPoint_Description;

                protected override AsyncLock SensorLock => bpme.Lock;

                protected override Choice ValueInternal
                {
                    get
                    {
                        return Choices[bpme.config.vswrTripPoint];
                    }
                    set
                    {
                        // Choices are matched with Choice.ChoiceComparer; a value not in the list
                        // falls back to index 0, the 1.3 trip point.
                        int idx = Choices.IndexOf(value, Choice.ChoiceComparer.Instance);
                        if (idx < 0)
                        {
                            idx = 0;
                        }
                        bpme.config.vswrTripPoint = idx;
                    }
                }

                protected override async Task OnUpdated()
                {
                    // Sends '9' followed by the index as one uppercase hex digit, so index 12
                    // sends 'C'. Indices up to 12 fit in one digit.
                    await bpme.stream.Write(new byte[] { (byte)'9', (byte)(bpme.config.vswrTripPoint.ToString("X")[0]) });
                    await bpme.stream.Read(6);
                }
            }

            /// <summary>
            /// Edits the AlarmOnLowPowerEnable bit and sends 'G'. LowPowerAlarmLevelConfig reads
            /// the same bit when it writes its level.
            /// </summary>
            private sealed class LowPowerAlarmEnabledConfig : BPMEBooleanConfig
            {
                private readonly SensorBPME bpme;

                public LowPowerAlarmEnabledConfig(SensorBPME bpme)
                {
                    this.bpme = bpme;
                }

                public override ConfigID ID => new ConfigID("Configuration.LowPowerAlarmEnable");

                public override string Name => Resources.Configuration_BPME_LowPowerAlarmEnable;

                public override string Description => Resources.Configuration_BPME_LowPowerAlarmEnable_Description;

                protected override AsyncLock SensorLock => bpme.Lock;

                protected override bool BoolValue
                {
                    get
                    {
                        return bpme.config.GetParameterBitFlag(ParameterBitFlags.AlarmOnLowPowerEnable);
                    }
                    set
                    {
                        bpme.config.SetParameterBitFlag(ParameterBitFlags.AlarmOnLowPowerEnable, value);
                    }
                }

                protected override async Task OnUpdated()
                {
                    await bpme.stream.Write(new byte[] { (byte)'G', BoolValueAsAsciiByte });
                    // This command answers with 10 bytes rather than 6.
                    await bpme.stream.Read(10);
                }
            }

            /// <summary>
            /// ADCValue maps to lowPowerAlarmLevelADC and is written with 'E', together with the
            /// low-power enable bit.
            /// </summary>
            private sealed class LowPowerAlarmLevelConfig : PowerAlarmLevelConfigBase
            {
                public LowPowerAlarmLevelConfig(SensorBPME bpme) : base(bpme) { }

                public override ConfigID ID => new ConfigID("Configuration.LowPowerAlarmLevel");

                public override string Name => Resources.Configuration_BPME_LowPowerAlarmLevel;

                public override string Description => Resources.Configuration_BPME_LowPowerAlarmLevel_Description;

                protected override ushort ADCValue
                {
                    get
                    {
                        return bpme.config.lowPowerAlarmLevelADC;
                    }
                    set
                    {
                        bpme.config.lowPowerAlarmLevelADC = value;
                    }
                }

                protected override bool IsEnabledFlag => bpme.config.GetParameterBitFlag(ParameterBitFlags.AlarmOnLowPowerEnable);

                protected override string WriteCommand => "E";
            }

            /// <summary>
            /// Edits the AlarmOnHighPowerEnable bit and sends 'N', whose reply is 10 bytes.
            /// </summary>
            private sealed class HighPowerAlarmEnabledConfig : BPMEBooleanConfig
            {
                private readonly SensorBPME bpme;

                public HighPowerAlarmEnabledConfig(SensorBPME bpme)
                {
                    this.bpme = bpme;
                }

                public override ConfigID ID => new ConfigID("Configuration.HighPowerAlarmEnable");

                public override string Name => Resources.Configuration_BPME_HighPowerAlarmEnable;

                public override string Description => Resources.Configuration_BPME_HighPowerAlarmEnable_Description;

                protected override AsyncLock SensorLock => bpme.Lock;

                protected override bool BoolValue
                {
                    get
                    {
                        return bpme.config.GetParameterBitFlag(ParameterBitFlags.AlarmOnHighPowerEnable);
                    }
                    set
                    {
                        bpme.config.SetParameterBitFlag(ParameterBitFlags.AlarmOnHighPowerEnable, value);
                    }
                }

                protected override async Task OnUpdated()
                {
                    await bpme.stream.Write(new byte[] { (byte)'N', BoolValueAsAsciiByte });
                    await bpme.stream.Read(10);
                }
            }

            /// <summary>
            /// Same conversions as the low level, stored in highPowerAlarmLevelADC and written with
            /// 'M' together with the high-power enable bit.
            /// </summary>
            private sealed class HighPowerAlarmLevelConfig : PowerAlarmLevelConfigBase
            {
                public HighPowerAlarmLevelConfig(SensorBPME bpme) : base(bpme) { }

                public override ConfigID ID => new ConfigID("Configuration.HighPowerAlarmLevel");

                public override string Name => Resources.Configuration_BPME_HighPowerAlarmLevel;

                public override string Description => Resources.Configuration_BPME_HighPowerAlarmLevel_Description;

                protected override ushort ADCValue
                {
                    get
                    {
                        return bpme.config.highPowerAlarmLevelADC;
                    }
                    set
                    {
                        bpme.config.highPowerAlarmLevelADC = value;
                    }
                }

                protected override bool IsEnabledFlag => bpme.config.GetParameterBitFlag(ParameterBitFlags.AlarmOnHighPowerEnable);

                protected override string WriteCommand => "M";
            }

            /// <summary>
            /// Forward DAC gain chosen from 1, 2, 4 or 8. The choice name's first character is
            /// stored as the raw byte the device uses.
            /// </summary>
            private sealed class DacGainForwardConfig : ChoiceConfig
            {
                private readonly SensorBPME bpme;
                public override IReadOnlyList<Choice> Choices { get; }

                public DacGainForwardConfig(SensorBPME bpme)
                {
                    this.bpme = bpme;
                    // Choice IDs interpolate the ID property with a gain suffix, so they depend on
                    // how ConfigID formats as text.
                    Choices = new Choice[]
                    {
                        new Choice(new ChoiceID($"{ID}_1"), "1"),
                        new Choice(new ChoiceID($"{ID}_2"), "2"),
                        new Choice(new ChoiceID($"{ID}_4"), "4"),
                        new Choice(new ChoiceID($"{ID}_8"), "8"),
                    }.AsReadOnly();
                }

                public override bool IsPersistentConfig => true;
                public override bool InvalidatesDevice => false;
                public override ConfigID ID => new ConfigID("Configuration.DACGainForward");
                public override string Name => Resources.Configuration_BPME_ForwardDACGain;
                public override string Description => Resources.Configuration_BPME_ForwardDACGain_Description;
                protected override AsyncLock SensorLock => bpme.Lock;

                protected override Choice ValueInternal
                {
                    get
                    {
                        // First needs the stored byte to equal '1', '2', '4' or '8'; any other
                        // byte from the device makes it throw InvalidOperationException.
                        return Choices.First(ch => ch.Name[0] == bpme.config.dacGainForward);
                    }
                    set
                    {
                        bpme.config.dacGainForward = (byte)value.Name[0];
                    }
                }

                protected override async Task OnUpdated()
                {
                    // 'J' sets both gains at once, so the current reflected gain is resent
                    // unchanged beside the new forward gain. The reply is 7 bytes.
                    await bpme.stream.Write(new byte[] { (byte)'J', bpme.config.dacGainForward, bpme.config.dacGainReflected });
                    await bpme.stream.Read(7);
                }
            }

            /// <summary>
            /// Mirror of DacGainForwardConfig, storing into dacGainReflected.
            /// </summary>
            private sealed class DacGainReflectedConfig : ChoiceConfig
            {
                private readonly SensorBPME bpme;
                public override IReadOnlyList<Choice> Choices { get; }

                public DacGainReflectedConfig(SensorBPME bpme)
                {
                    this.bpme = bpme;
                    Choices = new Choice[]
                    {
                        new Choice(new ChoiceID($"{ID}_1"), "1"),
                        new Choice(new ChoiceID($"{ID}_2"), "2"),
                        new Choice(new ChoiceID($"{ID}_4"), "4"),
                        new Choice(new ChoiceID($"{ID}_8"), "8"),
                    }.AsReadOnly();
                }

                public override bool IsPersistentConfig => true;
                public override bool InvalidatesDevice => false;
                public override ConfigID ID => new ConfigID("Configuration.DACGainReflected");
                public override string Name => Resources.Configuration_BPME_ReflectedDACGain;
                public override string Description => Resources.Configuration_BPME_ReflectedDACGain_Description;
                protected override AsyncLock SensorLock => bpme.Lock;

                protected override Choice ValueInternal
                {
                    get
                    {
                        return Choices.First(ch => ch.Name[0] == bpme.config.dacGainReflected);
                    }
                    set
                    {
                        bpme.config.dacGainReflected = (byte)value.Name[0];
                    }
                }

                protected override async Task OnUpdated()
                {
                    // Resends the current forward gain with the new reflected one, because 'J'
                    // always carries both.
                    await bpme.stream.Write(new byte[] { (byte)'J', bpme.config.dacGainForward, bpme.config.dacGainReflected });
                    await bpme.stream.Read(7);
                }
            }

            private sealed class AlarmLatchConfig : BPMEBooleanConfig
            {
                private readonly SensorBPME bpme;

                public AlarmLatchConfig(SensorBPME bpme)
                {
                    this.bpme = bpme;
                }

                public override ConfigID ID => new ConfigID("Configuration.AlarmLatchEnable");

                public override string Name => Resources.Configuration_BPME_AlarmLatchEnable;

                public override string Description => Resources.Configuration_BPME_AlarmLatchEnable_Description;

                protected override AsyncLock SensorLock => bpme.Lock;

                protected override bool BoolValue
                {
                    get
                    {
                        // inverted logic because device sense is set when latch is disabled
                        return !bpme.config.GetParameterBitFlag(ParameterBitFlags.AlarmLatchEnable);
                    }
                    set
                    {
                        // Setting true clears the bit and false sets it, so parameterBits 0x0040
                        // reads as latch off.
                        bpme.config.SetParameterBitFlag(ParameterBitFlags.AlarmLatchEnable, !value);
                    }
                }

                protected override async Task OnUpdated()
                {
                    // The argument byte comes from BoolValue, not from the stored bit, so '1' is
                    // sent when the bit is clear.
                    await bpme.stream.Write(new byte[] { (byte)'O', BoolValueAsAsciiByte });
                    await bpme.stream.Read(6);
                }
            }

            // this config has a different command to change it than all the others
            private sealed class VSWRAlarmOnZeroConfig : BPMEBooleanConfig
            {
                private readonly SensorBPME bpme;
                /// <summary>
                /// Last value known to be on the device. It is taken from the factory's 'Q' query
                /// at construction and updated after each toggle.
                /// </summary>
                private bool previousValue;

                public VSWRAlarmOnZeroConfig(SensorBPME bpme)
                {
                    this.bpme = bpme;
                    previousValue = bpme.config.vswrAlarmOnZeroEnable;
                }

                public override ConfigID ID => new ConfigID("Configuration.VSWRAlarmOnZeroEnable");

                public override string Name => Resources.Configuration_BPME_VSWRAlarmOnZeroEnable;

                public override string Description => Resources.Configuration_BPME_VSWRAlarmOnZeroEnable_Description;

                protected override AsyncLock SensorLock => bpme.Lock;

                protected override bool BoolValue
                {
                    get
                    {
                        return bpme.config.vswrAlarmOnZeroEnable;
                    }
                    set
                    {
                        bpme.config.vswrAlarmOnZeroEnable = value;
                    }
                }

                protected override async Task OnUpdated()
                {
                    // this one toggles instead of explicitly enabling/disabling, so we have to detect that it's changed
                    if (BoolValue != previousValue)
                    {
                        // Example: device off, user sets on, so 'P' is sent once and previousValue
                        // becomes true; setting on again then sends nothing.
                        await bpme.WriteSimpleCommand('P');
                        await bpme.stream.Read(6);
                        previousValue = BoolValue;
                    }
                }
            }

            /// <summary>
            /// Edits the PowerUpAlarmState bit and sends 'U' with '1' or '0'.
            /// </summary>
            private sealed class PowerUpAlarmEnableConfig : BPMEBooleanConfig
            {
                private readonly SensorBPME bpme;

                public PowerUpAlarmEnableConfig(SensorBPME bpme)
                {
                    this.bpme = bpme;
                }

                public override ConfigID ID => new ConfigID("Configuration.PowerUpAlarmEnable");

                public override string Name => Resources.Configuration_BPME_PowerUpAlarmEnable;

                public override string Description => Resources.Configuration_BPME_PowerUpAlarmEnable_Description;

                protected override AsyncLock SensorLock => bpme.Lock;

                protected override bool BoolValue
                {
                    get
                    {
                        return bpme.config.GetParameterBitFlag(ParameterBitFlags.PowerUpAlarmState);
                    }
                    set
                    {
                        bpme.config.SetParameterBitFlag(ParameterBitFlags.PowerUpAlarmState, value);
                    }
                }

                protected override async Task OnUpdated()
                {
                    await bpme.stream.Write(new byte[] { (byte)'U', BoolValueAsAsciiByte });
                    await bpme.stream.Read(6);
                }
            }

            /// <summary>
            /// Under the sensor lock, sends 'A' and consumes the one-byte reply. Unlike ReadValues,
            /// it does not check whether the sensor was disposed.
            /// </summary>
            private sealed class ResetAlarmDeviceFunction : IDeviceFunction
            {
                private readonly SensorBPME bpme;

                public ResetAlarmDeviceFunction(SensorBPME bpme)
                {
                    this.bpme = bpme;
                }

                public DeviceFunctionID ID => DeviceFunctionIDs.ResetPowerAlarm;

                public string Name => DeviceFunctionNames.ResetPowerAlarm;

                public async Task Run()
                {
                    using (await bpme.Lock.LockAsync())
                    {
                        await bpme.WriteSimpleCommand('A');
                        await bpme.stream.Read(1);
                    }
                }
            }
        }

        // see manual BPMonPlus section 6.4; this is in the format written when the "E"-command
        // is issued
        private static class ParameterBitFlags
        {
            /// <summary>
            /// Masks into BPMEConfig.parameterBits for GetParameterBitFlag and SetParameterBitFlag;
            /// bit 4 (0x0010) has no constant here.
            /// </summary>
            public const ushort AlarmOnZeroPowerEnable = 0b_0000_0000_0000_0001; // note -- undocumented in manual
            public const ushort AlarmOnHighPowerEnable = 0b_0000_0000_0000_0010;
            public const ushort AlarmRelaySense = 0b_0000_0000_0000_0100; // 1 = open on normal, close on alarm; 0 = close on normal, open on alarm
            public const ushort MasterAlarmEnable = 0b_0000_0000_0000_1000;
            public const ushort AlarmOnLowPowerEnable = 0b_0000_0000_0010_0000;
            /// <summary>
            /// Set on the device when latching is off, which AlarmLatchConfig inverts for display.
            /// </summary>
            public const ushort AlarmLatchEnable = 0b_0000_0000_0100_0000;
            public const ushort PowerUpAlarmState = 0b_0000_0000_1000_0000;
            public const ushort PushToTalkEnable = 0b_0000_0001_0000_0000; // note: also undocumented in manual
        }
    }
}
