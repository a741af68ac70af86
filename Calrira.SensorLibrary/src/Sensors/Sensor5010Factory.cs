/*
 * Builds and drives HID power sensors for three product IDs (0x5014, 0x5015 and 0x7020).
 * CreateSensor reads each device's identity reply, builds the matching sensor class and sends it
 * an initial configuration block. Every command goes through SendCommandImpl and
 * ReceiveResponseImpl on the same HID stream, and the sensor's AsyncLock keeps each command paired
 * with its reply. ReadValues asks for one packet, and StreamData.FromResponse parses it while
 * running a moving-average window. That window lives in static fields of the factory, so each
 * sensor swaps its own window in and out around the parse under a static lock. The current mode's
 * reading accessors then turn the parsed packet into results, each with a model-specific maximum
 * power.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Calrira.SensorLibrary;
using Calrira.SensorLibrary.Config;
using Calrira.SensorLibrary.Errors;
using Calrira.SensorLibrary.Sensors.Properties;
using Calrira.Utilities;
using Nito.AsyncEx;
using Reading = Calrira.SensorLibrary.Reading;

using static Calrira.Utilities.StringExtensions;
using static Calrira.Utilities.Option;
using static Calrira.Utilities.ListExtensions;
using System.Text;
using static Calrira.SensorLibrary.ReadingIDs;
using static Calrira.SensorLibrary.UnitKind;
using static Calrira.SensorLibrary.Config.ConfigIDs;
using static Calrira.SensorLibrary.Config.ConfigNames;
using static Calrira.SensorLibrary.SensorStream;
using Calrira.SensorLibrary.PulseAnalysis;
using static Calrira.SensorLibrary.Sensors.CommonOperations;

namespace Calrira.SensorLibrary.Sensors
{
    /// <summary>
    /// Stateless apart from the static smoothing fields at the end of the class; every sensor it
    /// creates owns its stream, its lock and its own saved copy of the averaging window.
    /// </summary>
    public sealed class Sensor5010Factory : ISensorFactory
    {
        /// <summary>
        /// Command codes go into byte 1 of an outgoing message. Replies come back with a command
        /// byte of the same type, which can hold values that are not members here, such as the 0xFF
        /// tested while waiting after zeroing.
        /// </summary>
        private enum Command : byte
        {
            Identity = (byte)'I',
            CalibrationFlag = (byte)'F',
            Configuration = (byte)'G',
            ZeroCalibration = (byte)'Z',
            SendOneData = (byte)'T',
            StopStream = (byte)'U'
        }
        /// <summary>
        /// Written as the first byte of the configuration block. Each Mode5010 carries one, and the
        /// modes built below use only Avg, APM, _43Avg, _43Peak and _43PeakAvg.
        /// </summary>
        private enum MeasurementId : byte
        {
            None = 0,
            Avg = 1,
            Peak = 2,
            Burst = 3,
            Crest = 4,
            CCDF = 5,
            AvePeak = 6,
            AveAPM = 7,
            APM = 8,
            _43Avg = 9,
            _43Peak = 10,
            _43PeakAvg = 11
        }
        /// <summary>
        /// Its single member is written as the units byte of every configuration block.
        /// </summary>
        private enum PowerUnits : byte
        {
            W = 9
        }

        /// <summary>
        /// Upper limit on the payload of one outgoing command, checked in SendCommandImpl before
        /// the message is framed.
        /// </summary>
        private const int messageLength = 60;
        /// <summary>
        /// Shared zero-length payload for commands that carry no data, such as Identity,
        /// SendOneData and ZeroCalibration.
        /// </summary>
        private static readonly byte[] emptyBuffer = new byte[0];

        /// <summary>
        /// Pairs a reading description with the function that pulls its value out of a parsed
        /// packet. ReadValues calls GetFunc once per accessor and passes the accessor's own Reading
        /// back in, so each result is tagged with the right reading.
        /// </summary>
        private struct ReadingAccessor
        {
            public ReadingAccessor(Reading.DoubleReading reading, Func<StreamData, Reading.DoubleReading, ReadingResult.DoubleResult> getFunc)
            {
                Reading = reading;
                GetFunc = getFunc;
            }

            public Reading.DoubleReading Reading { get; }

            public Func<StreamData, Reading.DoubleReading, ReadingResult.DoubleResult> GetFunc { get; }
        }

        /// <summary>
        /// The reading list passed to the base class is projected from the accessors, so Readings
        /// and ReadingAccessors keep the same order. Modes here have no editable configs and no
        /// device functions of their own; all settings are global to the sensor.
        /// </summary>
        private sealed class Mode5010 : SensorMode
        {
            public Mode5010(ModeID id, string name, IReadOnlyList<ReadingAccessor> readingAccessors, MeasurementId measurementTypeId)
                : base(id, name,
                      readingAccessors.Select(accessor => accessor.Reading).ToList().AsReadOnly(),
                      new IEditableConfig[0],
                      new IDeviceFunction[0])
            {
                ReadingAccessors = readingAccessors;
                MeasurementTypeId = measurementTypeId;
            }

            public IReadOnlyList<ReadingAccessor> ReadingAccessors { get; }

            public MeasurementId MeasurementTypeId { get; }
        }

        /// <summary>
        /// Holds everything the three models share: identity parsing, command framing,
        /// configuration, polling and the windowed averaging. Subclasses supply the modes, the
        /// configs, the forward scale written to the device and the maximum used to scale power
        /// readings.
        /// </summary>
        private abstract class Sensor5010Base : Sensor
        {
            /// <summary>
            /// The one HID stream for this device. Every command and reply goes through it, which
            /// is why they are serialised by Lock.
            /// </summary>
            protected readonly HIDSensorStream stream;
            /// <summary>
            /// The identity reply as received. Subclasses read further fields from it, such as the
            /// 7020 range code.
            /// </summary>
            protected readonly byte[] idResponse;

            /// <summary>
            /// Must be set before UpdateConfig runs, since its MeasurementTypeId is the first byte
            /// of the configuration block. Each subclass constructor sets it, and only afterwards
            /// does CreateSensor call UpdateConfig.
            /// </summary>
            protected Mode5010 currentMode;

            /// <summary>
            /// Runs before the subclass constructor body, so Model, Serial and FirmwareVersion are
            /// fixed from the identity reply before any modes or configs exist.
            /// </summary>
            internal Sensor5010Base(HIDSensorStream stream, byte[] idResponse)
            {
                this.stream = stream;
                this.idResponse = idResponse;

                // The model name is read from byte 22 to the end of the identity reply, so a reply
                // shorter than 22 bytes throws here.
                var model = ASCIIEncoding.UTF8.GetString(idResponse, 22, idResponse.Length - 22);
                Model = model.Trim().TrimNull();
                // The serial comes from the stream rather than from the identity reply; a stream
                // without one reports the localized unknown text.
                Serial = stream.SerialNumber.GetOrElse(Resources.SerialUnknown);
                // This parse reads only the first 13 bytes, so it cannot fail once the model read
                // above has passed.
                FirmwareVersion = ParseFirmwareVersion(idResponse);
            }

            public sealed override string Model { get; }

            public sealed override string Serial { get; }

            public sealed override string FirmwareVersion { get; }

            public override double OffsetSettingValue { get; }

            public override int SmoothingSettingValue {get; }

            /// <summary>
            /// Overridden by each subclass. ReadValues sets it after every packet, so it reports
            /// whether the most recent read closed a smoothing window.
            /// </summary>
            public override bool DataReady { get; set; }

            public sealed override SensorStream Stream => stream;

            public override SensorMode CurrentMode => currentMode;

            /// <summary>
            /// Switching modes changes the measurement id, so the full configuration block is sent
            /// again before the lock is released.
            /// </summary>
            public override async Task SetCurrentMode(SensorMode mode)
            {
                // The same lock guards reads, config updates and zeroing, so commands and their
                // responses on the shared stream never interleave.
                using (await Lock.LockAsync())
                {
                    // Checked after the lock is acquired, so a sensor disposed while this call was
                    // waiting for the lock is still refused.
                    CheckNotFinished();
                    // Only modes from this sensor's own Modes list are accepted, which is why the
                    // cast to Mode5010 below cannot fail.
                    if (!Modes.Contains(mode))
                        throw new ArgumentException("Invalid mode", nameof(mode));

                    currentMode = (Mode5010)mode;
                    await UpdateConfig();
                }
            }

            /// <summary>
            /// Shared by mode changes, setting updates and zeroing; once the sensor is disposed,
            /// these throw DeviceFinishedException instead of writing to the stream.
            /// </summary>
            private void CheckNotFinished()
            {
                if (IsDisposed)
                    throw new DeviceFinishedException();
            }

            /// <summary>
            /// The first 8 bytes hold the version text and the next 5 a second field shown in
            /// brackets, as in "1.2 (xxxxx)".
            /// </summary>
            private static string ParseFirmwareVersion(byte[] idResponse)
            {
                var firmwareVersion = idResponse.Take(8).ToArray();
                var firmwareDate = idResponse.Skip(8).Take(5).ToArray();
                return ASCIIEncoding.UTF8.GetString(firmwareVersion, 0, firmwareVersion.Length).Trim().TrimNull() + " (" + ASCIIEncoding.UTF8.GetString(firmwareDate, 0, firmwareDate.Length).Trim().TrimNull() + ")";
            }

            /// <summary>
            /// Builds the 23-byte configuration block: measurement id (1), two floats (8), units
            /// byte (1), a float (4), forward scale (4) and forward scale / 10 (4). With a scale of
            /// 50 the last two floats are 50 and 5.
            /// </summary>
            internal async Task UpdateConfig()
            {
                byte[] data;
                using (var dataStream = new MemoryStream())
                using (var writer = new BinaryWriter(dataStream))
                {
                    // These three values are always sent as 0.
                    float tareValue = 0;
                    float gateValue = 0;
                    float pduGateValue = 0;

                    // BinaryWriter writes each float as 4 little-endian bytes, so the field order
                    // here is the whole wire format. The block is well under the 60-byte limit
                    // that SendCommandImpl enforces.
                    writer.Write((byte)currentMode.MeasurementTypeId);
                    writer.Write(pduGateValue);
                    writer.Write(gateValue);
                    writer.Write((byte)PowerUnits.W);
                    writer.Write(tareValue); 
                    // Subclasses decide the value written here: 0 for the 7020 and 5015, and the
                    // user's forward scale setting for the 5014.
                    writer.Write(ForwardScaleValue);
                    writer.Write(ForwardScaleValue / 10);

                    data = dataStream.ToArray();
                }

                await SendCommand(Command.Configuration, data);
                // The reply's contents are not checked, but reading it keeps it from being taken
                // as the answer to the next command.
                await ReceiveResponse();
            }

            /// <summary>
            /// Called from the configs' OnUpdated hooks. It takes no lock itself; the config
            /// classes hand the sensor's Lock to their base class through SensorLock.
            /// </summary>
            protected async Task SettingUpdated()
            {
                CheckNotFinished();
                await UpdateConfig();
            }

            /// <summary>
            /// One call sends SendOneData, reads exactly one packet and returns one result per
            /// accessor of the current mode. With smoothing on, a result carries raw values until
            /// its window closes.
            /// </summary>
            public sealed override async Task<IReadOnlyList<ReadingResult>> ReadValues()
            {
                ResponseData responseData;
                using (await Lock.LockAsync())
                {
                    await SendCommand(Command.SendOneData, emptyBuffer);
                    responseData = await ReceiveResponse();

                    StreamData sensorData;
                    // The lock is static because the window fields it guards are static. Two
                    // sensors read at the same time would otherwise mix their sums in the shared
                    // fields.
                    lock (smoothingLock)
                    {
                        // Copied into the static field before the response is parsed, because
                        // FromResponse reads the window length from ModeSmoothingSettingValue, not
                        // from the sensor.
                        ModeSmoothingSettingValue = SmoothingSettingValue;
                        // Loads this sensor's saved window into the static fields FromResponse
                        // works on. For example, sensor A saved at index 3 and sensor B at index 5
                        // each continue from their own count, even when their reads alternate.
                        avgIndex = windowIndex;
                        forwardPowerValue_ = windowForward;
                        reflectedPowerValue_ = windowReflected;
                        peakPowerValue_ = windowPeak;
                        burstPowerValue_ = windowBurst;
                        crestFactorValue_ = windowCrest;

                        sensorData = StreamData.FromResponse(responseData);

                        // Saves the window back after the parse, so the next sensor to read finds
                        // its own values instead of this one's.
                        windowIndex = avgIndex;
                        windowForward = forwardPowerValue_;
                        windowReflected = reflectedPowerValue_;
                        windowPeak = peakPowerValue_;
                        windowBurst = burstPowerValue_;
                        windowCrest = crestFactorValue_;
                        // Copies the flag from the static field while still inside the lock; read
                        // later, it could already reflect another sensor's packet.
                        DataReady = ModeDataReady;
                    }
                    // Results come out in accessor order. The mode is read inside the async lock,
                    // so a concurrent SetCurrentMode cannot switch it while the list is being
                    // built.
                    return currentMode.ReadingAccessors.Select(readingAcc => readingAcc.GetFunc(sensorData, readingAcc.Reading)).ToList().AsReadOnly();
                }
            }

            /// <summary>
            /// Thin wrappers that give nested classes such as ZeroCal access to the static framing
            /// helpers through the sensor.
            /// </summary>
            protected async Task SendCommand(Command cmd, byte[] data)
            {
                await SendCommandImpl(stream, cmd, data);
            }

            protected async Task<ResponseData> ReceiveResponse()
            {
                return await ReceiveResponseImpl(stream);
            }

            /// <summary>
            /// Written twice into the configuration block: as the forward scale and as a tenth of
            /// it.
            /// </summary>
            protected abstract float ForwardScaleValue { get; }

            /// <summary>
            /// A full-scale value of 0 in the packet counts as missing, so the caller's
            /// model-specific default is used instead.
            /// </summary>
            protected Option<double> PacketMaxPower(StreamData sd) => Some((double)sd.fullScalePowerInWatts).Where(power => power != 0);

            /// <summary>
            /// The reported maximum for temperature is a fixed 50, independent of the model.
            /// </summary>
            protected ReadingResult.DoubleResult GetSensorTemp(StreamData sd, Reading.DoubleReading reading)
            {
                return (new ReadingResult.DoubleResult(reading, (double)sd.sensorTempInDegC, 50, sd.Timestamp, ReadingStatus.Normal));
            }

            /// <summary>
            /// The maximum comes from MaxPower, so it follows the packet's full-scale value when
            /// that is non-zero, and the model default otherwise.
            /// </summary>
            protected ReadingResult.DoubleResult GetForwardPower(StreamData sd, Reading.DoubleReading reading)
            {
                return (new ReadingResult.DoubleResult(reading, (double)sd.forwardPower, MaxPower(sd), sd.Timestamp, ReadingStatus.Normal));
            }

            protected ReadingResult.DoubleResult GetReflectedPower(StreamData sd, Reading.DoubleReading reading)
            {
                // The reflected-power range is a tenth of the forward range, for example 50 W when
                // the forward range is 500 W.
                return (new ReadingResult.DoubleResult(reading, (double)sd.reflectedPower, MaxPower(sd) / 10, sd.Timestamp, ReadingStatus.Normal));
            }

            /// <summary>
            /// The value comes from CalculateMatchReflectionCoeff, given the packet's forward and
            /// reflected power; its maximum is fixed at 1.
            /// </summary>
            protected ReadingResult.DoubleResult GetMatch(StreamData sd, Reading.DoubleReading reading)
            {
                return (new ReadingResult.DoubleResult(reading, CalculateMatchReflectionCoeff(sd.forwardPower, sd.reflectedPower), 1, sd.Timestamp, ReadingStatus.Normal));
            }

            protected ReadingResult.DoubleResult GetPlusPeakPower(StreamData sd, Reading.DoubleReading reading)
            {
                // Peak readings allow 1.5 times the forward range, for example 750 W when the
                // forward range is 500 W.
                return (new ReadingResult.DoubleResult(reading, (double)sd.posPeakPower, MaxPower(sd) * 1.5, sd.Timestamp, ReadingStatus.Normal));
            }

            /// <summary>
            /// Uses the same 1.5 times range as plus peak, so both peak readings share one scale.
            /// </summary>
            protected ReadingResult.DoubleResult GetMinusPeakPower(StreamData sd, Reading.DoubleReading reading)
            {
                return (new ReadingResult.DoubleResult(reading, (double)sd.negPeakPower, MaxPower(sd) * 1.5, sd.Timestamp, ReadingStatus.Normal));
            }

            /// <summary>
            /// Returns the forward, reflected, match and temperature accessors. A new array is
            /// built on each call, so every mode that uses it gets its own Reading instances.
            /// </summary>
            protected IReadOnlyList<ReadingAccessor> CreateStandardAccessors()
            {
                return new ReadingAccessor[] {
                    new ReadingAccessor(new Reading.DoubleReading(ReadingIDs.ForwardAveragePower, ReadingNames.ForwardAveragePower, UnitKind.Power.Watts), GetForwardPower),
                    new ReadingAccessor(new Reading.DoubleReading(ReadingIDs.ReflectedAveragePower, ReadingNames.ReflectedAveragePower, UnitKind.Power.Watts), GetReflectedPower),
                    new ReadingAccessor(new Reading.DoubleReading(ReadingIDs.Match, ReadingNames.Match, UnitKind.Match.ReflectionCoefficient), GetMatch),
                    new ReadingAccessor(new Reading.DoubleReading(ReadingIDs.Temperature, ReadingNames.Temperature, UnitKind.Temperature.Celsius), GetSensorTemp)}.AsReadOnly();
            }

            /// <summary>
            /// Each model chooses the fallback used when a packet's full-scale value is 0; the
            /// reflected and peak maximums are derived from this value.
            /// </summary>
            protected abstract double MaxPower(StreamData sd);

            /// <summary>
            /// One per sensor. It is held across a command and its reply, and ZeroCal keeps it for
            /// the whole calibration, so reads and setting changes wait until calibration ends.
            /// </summary>
            protected readonly AsyncLock Lock = new AsyncLock();

            private static readonly object smoothingLock = new object();
            /// <summary>
            /// This sensor's saved copy of the averaging window, swapped with the static fields in
            /// ReadValues. It starts at zero, so a new sensor opens with a fresh window.
            /// </summary>
            private int windowIndex;
            private double windowForward, windowReflected, windowPeak, windowBurst, windowCrest;

            /// <summary>
            /// An input offset in dB from -300 to 300, fractions allowed, not persistent, starting
            /// at 0. Its value is exposed through OffsetSettingValue; it is not part of the
            /// configuration block that OnUpdated sends again.
            /// </summary>
            protected sealed class OffsetConfig : RangedConfig
            {
                private decimal configValue;

                private readonly Sensor5010Base sensor;

                public OffsetConfig(Sensor5010Base sensor)
                {
                    this.sensor = sensor;
                }

                /// <summary>
                /// Reads the stored value directly so the sensor can report it without going
                /// through the base class's public accessors.
                /// </summary>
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

                protected override decimal ValueInternal
                {
                    get => configValue;
                    set => configValue = value;
                }

                protected async override Task OnUpdated()
                {
                    await sensor.SettingUpdated();
                }
            }

            /// <summary>
            /// The number of packets to average. Choice names are parsed with int.Parse by
            /// SmoothingSettingValue, so every name must stay numeric. The constructor selects the
            /// first choice, so smoothing starts off.
            /// </summary>
            protected sealed class SmoothingConfig : ChoiceConfig
            {
                private readonly Sensor5010Base sensor;

                public SmoothingConfig(Sensor5010Base sensor)
                {
                    Choices = new Choice[]
                    {
                        new Choice(ID_0, "0"),
                        new Choice(ID_8, "8"),
                        new Choice(ID_16, "16"),
                        new Choice(ID_32, "32"),
                        new Choice(ID_64, "64"),
                        new Choice(ID_128, "128")
                    }.AsReadOnly();

                    this.sensor = sensor;
                    ValueInternal = Choices[0];
                }

                protected override AsyncLock SensorLock => sensor.Lock;

                public override ConfigID ID => ConfigIDs.Smoothing;

                public override string Name => ConfigNames.Smoothing;

                public override string Description => Resources.Configuration_Smoothing_Description;

                public override bool InvalidatesDevice => false;

                public override bool IsPersistentConfig => false;

                /// <summary>
                /// Static, so all sensors share the same choice IDs and a saved choice matches
                /// whichever sensor it is applied to.
                /// </summary>
                public readonly static ChoiceID ID_0 = new ChoiceID("0");
                public readonly static ChoiceID ID_8 = new ChoiceID("8");
                public readonly static ChoiceID ID_16 = new ChoiceID("16");
                public readonly static ChoiceID ID_32 = new ChoiceID("32");
                public readonly static ChoiceID ID_64 = new ChoiceID("64");
                public readonly static ChoiceID ID_128 = new ChoiceID("128");

                public override IReadOnlyList<Choice> Choices { get; }

                protected override Choice ValueInternal { get; set; }

                /// <summary>
                /// Sending the configuration again does not reset the averaging window; the new
                /// window length takes effect on the next ReadValues, when SmoothingSettingValue is
                /// copied into the static field.
                /// </summary>
                protected async override Task OnUpdated()
                {
                    await sensor.SettingUpdated();
                }
            }

            /// <summary>
            /// Starts zero calibration and then blocks until the sensor answers an Identity poll
            /// normally again, or until about 120 s pass. It holds the sensor lock throughout, so
            /// no other command can get between its polls.
            /// </summary>
            protected sealed class ZeroCal : IDeviceFunction
            {
                private readonly Sensor5010Base sensor;

                public ZeroCal(Sensor5010Base sensor)
                {
                    this.sensor = sensor;
                }

                public DeviceFunctionID ID => DeviceFunctionIDs.ZeroCalibration;

                public string Name => DeviceFunctionNames.ZeroCalibration;

                public async Task Run()
                {
                    using (await sensor.Lock.LockAsync())
                    {
                        sensor.CheckNotFinished();

                        await sensor.SendCommand(Command.ZeroCalibration, emptyBuffer);

                        var response = await sensor.ReceiveResponse();

                        // The first data byte is the zero result: 0 means started, 1 means the
                        // model does not support zeroing, anything else or an empty reply means
                        // failure.
                        if (response.Data.Length == 0 || response.Data[0] != 0)
                        {
                            if (response.Data.Length != 0 && response.Data[0] == 1)
                            {
                                throw new ZeroCalibrationNotSupportedException();
                            }
                            throw new ZeroCalibrationException();
                        }

                        // Gives the sensor a second before the first poll, since it may not answer
                        // while zeroing.
                        await Task.Delay(1000);

                        // After zeroing, the sensor is polled with Identity once a second for up
                        // to 120 s (120 * 1000 ms); a reply whose command byte is not 0xFF ends
                        // the wait.
                        var timeoutHandler = new TimeoutHandler(120 * 1000);
                        // The timeout is checked only after each attempt, so the last poll can
                        // finish somewhat past 120 s before ZeroCalibrationException is thrown.
                        while (true)
                        {
                            try
                            {
                                await sensor.SendCommand(Command.Identity, emptyBuffer);
                                var identityResponse = await sensor.ReceiveResponse();
                                if (identityResponse.Command != (Command)0xFF)
                                    break;
                            }
                            catch (SensorTimeoutException)
                            { }

                            if (timeoutHandler.HasTimedout)
                            {
                                throw new ZeroCalibrationException();
                            }

                            await Task.Delay(1000);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Has one average-power mode with offset and smoothing settings and zero calibration. It
        /// sends a forward scale of 0, and its maximum power comes from the packet or from the
        /// range code in the identity reply.
        /// </summary>
        private sealed class Sensor7020 : Sensor5010Base
        {
            private const double defaultMaxPower = 500;

            private readonly OffsetConfig offsetConfig;
            private readonly SmoothingConfig smoothingConfig;
            private readonly double maxPower;

            public Sensor7020(HIDSensorStream stream, byte[] idResponse) : base(stream, idResponse)
            {
                // Empty for every model here, and each constructor assigns its own empty array.
                ModelFamily = new ModelFamily("7020");
                GlobalConfigsPnP = new IEditableConfig[0];

                // Configs are created before the modes and before currentMode is set, but they
                // send nothing until the user changes them.
                offsetConfig = new OffsetConfig(this);
                smoothingConfig = new SmoothingConfig(this);

                var avg_mode = new Mode5010(ModeIDs.AveragePower, ModeNames.AveragePower, CreateStandardAccessors(),
                                MeasurementId.Avg);

                // Bytes 30 and 31 of the identity reply pick the power range. "01" gives 150 W;
                // any other code, or a reply too short to hold it, falls back to 500 W.
                if(idResponse.Length >= 33)
                {
                    var model = idResponse.Skip(30).Take(2).ToArray();
                    var modelString = ASCIIEncoding.UTF8.GetString(model);
                    switch(modelString) {
                        case "01":
                            maxPower = 150;
                            break;
                        case "02":
                        case "03":
                        default: 
                            maxPower = defaultMaxPower;
                            break;
                    }
                    
                }
                else
                {
                    maxPower = defaultMaxPower;
                }

                // Sets the default mode that CreateSensor's first UpdateConfig will send.
                currentMode = avg_mode;
                Modes = new[] {avg_mode}.AsReadOnly();

                GlobalConfigs = new IEditableConfig[] {offsetConfig, smoothingConfig }.AsReadOnly();

                GlobalDeviceFunctions = new IDeviceFunction[]
                {
                    new ZeroCal(this)
                }.AsReadOnly();
            }

            public override ModelFamily ModelFamily { get; }

            public override IReadOnlyList<SensorMode> Modes { get; }

            public override IReadOnlyList<IEditableConfig> GlobalConfigs { get; }

            public override IReadOnlyList<IEditableConfig> GlobalConfigsPnP { get; }

            public override IReadOnlyList<IDeviceFunction> GlobalDeviceFunctions { get; }

            /// <summary>
            /// Reads the config's stored value directly; for example, an offset set to 3.5 dB
            /// reports 3.5.
            /// </summary>
            public override double OffsetSettingValue => (double)offsetConfig.ConfigValueInternal;

            /// <summary>
            /// The choice name is the number of packets to average, so "0" turns smoothing off.
            /// </summary>
            public override int SmoothingSettingValue => int.Parse(smoothingConfig.Value.Name);

            public override bool DataReady { get; set; }

            /// <summary>
            /// Written into the configuration block as both forward scale values, so this model's
            /// block holds 0 and 0 there.
            /// </summary>
            protected override float ForwardScaleValue => 0;

            /// <summary>
            /// A packet full scale of 0 falls back to 150 W or 500 W from the identity reply; a
            /// non-zero packet value such as 300 is used as it is.
            /// </summary>
            protected override double MaxPower(StreamData sd) => PacketMaxPower(sd).GetOrElse(maxPower);

        }


        /// <summary>
        /// Has four modes, with APM as the default, and adds a forward scale setting to offset and
        /// smoothing. It has no device functions, so zero calibration is not offered.
        /// </summary>
        private sealed class Sensor5014 : Sensor5010Base
        {
            private readonly OffsetConfig offsetConfig;

            private readonly SmoothingConfig smoothingConfig;

            private readonly ForwardScaleConfig forwardScaleConfig;

            public Sensor5014(HIDSensorStream stream, byte[] idResponse) : base(stream, idResponse)
            {
                ModelFamily = new ModelFamily("5014");
                GlobalConfigsPnP = new IEditableConfig[0];

                offsetConfig = new OffsetConfig(this);

                smoothingConfig = new SmoothingConfig(this);

                forwardScaleConfig = new ForwardScaleConfig(this);

                // Passed to currentMode below, so it is the mode CreateSensor's first UpdateConfig
                // sends.
                var apm_mode = new Mode5010(ModeIDs.APM, ModeNames.APM, CreateStandardAccessors(),
                                MeasurementId.APM);

                currentMode = apm_mode;
                Modes = new[]
                {
                    apm_mode,
                    new Mode5010(ModeIDs._43Avg,
                                ModeNames._43Avg,
                                CreateStandardAccessors(),
                                MeasurementId._43Avg),
                    new Mode5010(ModeIDs._43Peak,
                                ModeNames._43Peak,
                                new [] {
                                    new ReadingAccessor(
                                        new Reading.DoubleReading(
                                            PeakEnvelopePower,
                                            ReadingNames.PlusPeakPower,
                                            UnitKind.Power.Watts),
                                        GetPlusPeakPower),
                                    new ReadingAccessor(
                                        new Reading.DoubleReading(
                                            MinusPeakPower,
                                            ReadingNames.MinusPeakPower,
                                            UnitKind.Power.Watts),
                                        GetMinusPeakPower)
                                }.AsReadOnly(),
                                MeasurementId._43Peak),
                    new Mode5010(ModeIDs._43PeakAvg,
                                ModeNames._43PeakAvg,
                                new [] {
                                    new ReadingAccessor(
                                        new Reading.DoubleReading(
                                            PlusPeakAveragePower,
                                            ReadingNames.PlusPeakAveragePower,
                                            UnitKind.Power.Watts),
                                        GetPlusPeakPower)
                                }.AsReadOnly(),
                                MeasurementId._43PeakAvg)}.AsReadOnly();

                GlobalConfigs = new IEditableConfig[] {offsetConfig, smoothingConfig, forwardScaleConfig }.AsReadOnly();

                GlobalDeviceFunctions = new IDeviceFunction[0];
            }

            public override ModelFamily ModelFamily { get; }

            public override IReadOnlyList<SensorMode> Modes { get; }

            public override IReadOnlyList<IEditableConfig> GlobalConfigs { get; }

            public override IReadOnlyList<IEditableConfig> GlobalConfigsPnP { get; }

            public override IReadOnlyList<IDeviceFunction> GlobalDeviceFunctions { get; }

            public override double OffsetSettingValue => (double)offsetConfig.ConfigValueInternal;

            public override int SmoothingSettingValue => int.Parse(smoothingConfig.Value.Name);

            public override bool DataReady { get; set; }

            /// <summary>
            /// The decimal setting is narrowed to float for the configuration block, so very fine
            /// fractions can be rounded when sent.
            /// </summary>
            protected override float ForwardScaleValue => (float)forwardScaleConfig.ConfigValueInternal;

            /// <summary>
            /// Unless the packet reports its own full scale, the user's forward scale setting is
            /// used as the maximum, defaulting to 50 W.
            /// </summary>
            protected override double MaxPower(StreamData sd) => PacketMaxPower(sd).GetOrElse((double)forwardScaleConfig.ConfigValueInternal);

            /// <summary>
            /// A forward scale in watts from 0 to 100000, fractions allowed, not persistent. Each
            /// change sends the configuration block again, which carries the value and a tenth of
            /// it.
            /// </summary>
            private class ForwardScaleConfig : RangedConfig
            {
                private readonly Sensor5014 sensor;
                /// <summary>
                /// The same value is sent to the device as the forward scale; 0 is allowed by Min.
                /// </summary>
                private decimal valueInternal = 50;

                public ForwardScaleConfig(Sensor5014 sensor)
                {
                    this.sensor = sensor;
                }

                internal decimal ConfigValueInternal => valueInternal;

                public override ConfigID ID => ConfigIDs.ForwardScale;

                public override string Name => ConfigNames.ForwardScale;

                public override string Description => Resources.Configuration_ForwardScale_Description;
                    
                protected override decimal ValueInternal
                {
                    get => valueInternal;
                    set => valueInternal = value;
                }

                public override decimal Min => 0;

                public override decimal Max => 100000;

                public override bool AllowFraction => true;

                public override NumUnit Unit => UnitKind.Power.Watts;

                public override bool InvalidatesDevice => false;

                public override bool IsPersistentConfig => false;

                protected override AsyncLock SensorLock => sensor.Lock;

                protected async override Task OnUpdated()
                {
                    await sensor.SettingUpdated();
                }
            }
        }

        /// <summary>
        /// Has one average-power mode that reports only forward power and temperature, with offset,
        /// smoothing and zero calibration. It sends a forward scale of 0.
        /// </summary>
        private sealed class Sensor5015 : Sensor5010Base
        {
            private readonly OffsetConfig offsetConfig;

            private readonly SmoothingConfig smoothingConfig;

            public Sensor5015(HIDSensorStream stream, byte[] idResponse) : base(stream, idResponse)
            {
                ModelFamily = new ModelFamily("5015");
                GlobalConfigsPnP = new IEditableConfig[0];

                offsetConfig = new OffsetConfig(this);

                smoothingConfig = new SmoothingConfig(this);

                // Leaves out the reflected and match accessors that the standard set includes, so
                // this mode returns two results per read.
                var modeAccessors = new[] {
                new ReadingAccessor(
                    new Reading.DoubleReading(ReadingIDs.ForwardAveragePower, ReadingNames.ForwardAveragePower, UnitKind.Power.Watts),
                    GetForwardPower),
                new ReadingAccessor(
                    new Reading.DoubleReading(ReadingIDs.Temperature, ReadingNames.Temperature, UnitKind.Temperature.Celsius),
                    GetSensorTemp) }.AsReadOnly();
                var avg_mode = new Mode5010(ModeIDs.AveragePower, ModeNames.AveragePower, modeAccessors,
                                MeasurementId.Avg);

                currentMode = avg_mode;
                Modes = new[] { avg_mode }.AsReadOnly();

                GlobalConfigs = new IEditableConfig[] {offsetConfig, smoothingConfig }.AsReadOnly();

                GlobalDeviceFunctions = new IDeviceFunction[]
                {
                    new ZeroCal(this)
                }.AsReadOnly();
            }

            public override ModelFamily ModelFamily { get; }

            public override IReadOnlyList<SensorMode> Modes { get; }

            public override IReadOnlyList<IEditableConfig> GlobalConfigs { get; }

            public override IReadOnlyList<IEditableConfig> GlobalConfigsPnP { get; }

            public override IReadOnlyList<IDeviceFunction> GlobalDeviceFunctions { get; }

            public override double OffsetSettingValue => (double)offsetConfig.ConfigValueInternal;

            public override int SmoothingSettingValue => int.Parse(smoothingConfig.Value.Name);

            public override bool DataReady { get; set; }

            /// <summary>
            /// As on the 7020, both forward scale floats in the configuration block are 0.
            /// </summary>
            protected override float ForwardScaleValue => 0;

            /// <summary>
            /// Unless the packet reports its own full scale, the maximum falls back to 0.01 W.
            /// </summary>
            protected override double MaxPower(StreamData sd) => PacketMaxPower(sd).GetOrElse(0.01);
        }

        /// <summary>
        /// A single parsed packet. Only some fields feed the accessors above; the others are parsed
        /// so the full packet is available.
        /// </summary>
        private struct StreamData
        {
            private DateTime timestamp;
            public DateTime Timestamp { get => timestamp; set => timestamp = value; }
            public byte measurementType;
            public byte powerUnits;
            public byte flags;
            public byte offsetRange;

            public float burstPower;
            public float sensorTempInDegC;
            public float forwardPower;
            public float reflectedPower;
            public float peakPower;
            public float filterValue;
            public float CCDFFactor;
            public float crestFactor;
            public float dutyCycle;
            public float fullScalePowerInWatts;

            public float posPeakPower;
            public float negPeakPower;

            /// <summary>
            /// Parses one device packet of at least 52 bytes: 4 header bytes then twelve
            /// little-endian floats (4 + 12*4 = 52). Shorter data throws InvalidSensorDataException
            /// before any smoothing state is touched.
            /// </summary>
            public static StreamData FromResponse(ResponseData responseData)
            {
                if (responseData.Data.Length < 52)
                    throw new InvalidSensorDataException();

                // Cleared on every packet and set again only when a window completes; ReadValues
                // copies it into the sensor's DataReady right after parsing.
                ModeDataReady = false;

                // The running sums live in static fields that hold the window of the sensor being
                // read, so they are cleared only at the start of a new averaging window, when
                // avgIndex is back at 0.
                if (avgIndex == 0)
                {
                    forwardPowerValue_ = 0;
                    reflectedPowerValue_ = 0;
                    peakPowerValue_ = 0;
                    burstPowerValue_ = 0;
                    crestFactorValue_ = 0;
                }

                // BinaryReader reads floats as little-endian, matching the writer used for the
                // configuration block. Any bytes past the 52 parsed here are ignored.
                using (var stream = new MemoryStream(responseData.Data))
                using (var reader = new BinaryReader(stream))
                {
                    var measurementType = reader.ReadByte();
                    var powerUnits = reader.ReadByte();
                    var flags = reader.ReadByte();
                    var offsetRange = reader.ReadByte();

                    float burstPower = reader.ReadSingle();
                    float sensorTempInDegC = reader.ReadSingle();
                    float forwardPower = reader.ReadSingle();
                    float reflectedPower = reader.ReadSingle();
                    float peakPower = reader.ReadSingle();
                    float filterValue = reader.ReadSingle();
                    float CCDFFactor = reader.ReadSingle();
                    float crestFactor = reader.ReadSingle();
                    float dutyCycle = reader.ReadSingle();
                    float fullScalePowerInWatts = reader.ReadSingle();
                    float posPeakPower = reader.ReadSingle();
                    float negPeakPower = reader.ReadSingle();

                    // Every packet is added to the window, even when smoothing is 0, so with
                    // smoothing 0 the window closes on every packet and the raw values pass
                    // through unchanged.
                    avgIndex++;
                    forwardPowerValue_ += forwardPower;
                    reflectedPowerValue_ += reflectedPower;
                    peakPowerValue_ += peakPower;
                    burstPowerValue_ += burstPower;
                    crestFactorValue_ += crestFactor;

                    // With smoothing 8, packets 1 to 7 return raw values and leave ModeDataReady
                    // false; the 8th returns the sums divided by 8, sets ModeDataReady and
                    // restarts the window.
                    if (avgIndex >= ModeSmoothingSettingValue)
                    {
                        // Guards the division when smoothing is 0; only these five values are
                        // averaged, while temperature, peak envelope and full-scale values are
                        // always taken from the current packet.
                        if (ModeSmoothingSettingValue > 0)
                        {
                            // Divides by avgIndex rather than by the setting. After smoothing
                            // drops from 64 to 8 while 20 packets are summed, the next packet
                            // makes avgIndex 21, which is at least 8, so that window closes as an
                            // average of 21 packets.
                            forwardPower = (float)(forwardPowerValue_ / avgIndex);
                            reflectedPower = (float)(reflectedPowerValue_ / avgIndex);
                            peakPower = (float)(peakPowerValue_ / avgIndex);
                            burstPower = (float)(burstPowerValue_ / avgIndex);
                            crestFactor = (float)(crestFactorValue_ / avgIndex);
                        }

                        ModeDataReady = true;
                        avgIndex = 0;
                    }

                    // Timestamp is the local host time at parse, not a time reported by the
                    // device.
                    return new StreamData()
                    {
                        Timestamp = DateTime.Now,

                        measurementType = measurementType,
                        powerUnits = powerUnits,
                        flags = flags,
                        offsetRange = offsetRange,

                        burstPower = burstPower,
                        sensorTempInDegC = sensorTempInDegC,
                        forwardPower = forwardPower,
                        reflectedPower = reflectedPower,
                        peakPower = peakPower,
                        filterValue = filterValue,
                        CCDFFactor = CCDFFactor,
                        crestFactor = crestFactor,
                        dutyCycle = dutyCycle,
                        fullScalePowerInWatts = fullScalePowerInWatts,
                        posPeakPower = posPeakPower,
                        negPeakPower = negPeakPower
                    };
                }
            }
        }

        /// <summary>
        /// One reply, split into its command byte and its data bytes. Data holds only the bytes
        /// after the 4-byte header, cut to the length the header states.
        /// </summary>
        private struct ResponseData
        {
            public ResponseData(Command command, byte[] data)
            {
                Command = command;
                Data = data;
            }

            public Command Command { get; }

            public byte[] Data { get; }
        }

        /// <summary>
        /// Only HID streams with a known product id produce a sensor. Each one reads its identity,
        /// then sends the initial configuration before it is returned, so the device starts in the
        /// default mode.
        /// </summary>
        public async Task<Option<Sensor>> CreateSensor(SensorStream stream)
        {
            // Any stream that is not an HID stream is declined at once, with no I/O on it.
            if (!(stream is HIDSensorStream newStream))
                return None<Sensor>();

            switch (newStream.ProductID)
            {
                case 0x5014:
                    {
                        var sensor = new Sensor5014(newStream, await ReadIdentityPacket(newStream));
                        // If sending the first configuration throws, the exception reaches the
                        // caller and no sensor is returned.
                        await sensor.UpdateConfig();
                        return Some<Sensor>(sensor);
                    }
                case 0x5015:
                    {
                        var sensor = new Sensor5015(newStream, await ReadIdentityPacket(newStream));
                        await sensor.UpdateConfig();
                        return Some<Sensor>(sensor);
                    }
                case 0x7020:
                    {
                        var sensor = new Sensor7020(newStream, await ReadIdentityPacket(newStream));
                        await sensor.UpdateConfig();
                        return Some<Sensor>(sensor);
                    }
            }

            // An HID stream with any other product ID is declined without anything being written
            // to it.
            return None<Sensor>();
        }

        /// <summary>
        /// Uses the static helpers directly and takes no lock, because it runs before any sensor
        /// object owns the stream.
        /// </summary>
        private async Task<byte[]> ReadIdentityPacket(HIDSensorStream stream)
        {
            await SendCommandImpl(stream, Command.Identity, emptyBuffer);
            var response = await ReceiveResponseImpl(stream);

            return response.Data;
        }

        /// <summary>
        /// Written only inside FromResponse, which ReadValues runs under smoothingLock; outside
        /// that lock it can reflect another sensor's last packet.
        /// </summary>
        public static bool ModeDataReady { get; set; }

        private static async Task SendCommandImpl(HIDSensorStream stream, Command cmd, byte[] data)
        {
            // Data longer than messageLength (60) is rejected, so the length always fits in the
            // single length byte.
            if (data.Length > messageLength)
                throw new ArgumentException("Data is too large.", nameof(data));

            // Outgoing layout: byte 1 holds the command, byte 4 the data length, and the data
            // starts at byte 5; bytes 0, 2 and 3 stay zero.
            var message = new byte[data.Length + 5];
            message[1] = (byte)cmd;
            message[4] = (byte)data.Length;
            Array.Copy(data, 0, message, 5, data.Length);
            await stream.Write(message, 0);
        }

        /// <summary>
        /// Reads one message from the stream. It needs at least 4 bytes, since the header's length
        /// byte is indexed directly.
        /// </summary>
        private static async Task<ResponseData> ReceiveResponseImpl(HIDSensorStream stream)
        {
            var message = await stream.Read();
            // Incoming layout differs from the outgoing one: byte 0 holds the command, byte 3 the
            // length, and the data starts at byte 4. Take stops at the end of the message, so a
            // length larger than what was received yields shorter data rather than an error.
            var length = (int)message[3];
            var command = (Command)message[0];
            return new ResponseData(command, message.Skip(4).Take(length).ToArray());
        }

        /// <summary>
        /// These statics hold the smoothing window of the sensor whose packet is being parsed;
        /// each sensor keeps its own copy between reads.
        /// </summary>
        public static int avgIndex = 0;
        /// <summary>
        /// Loaded from the reading sensor's SmoothingSettingValue just before each parse. A value
        /// of 0 makes every packet close its window, since any count of 1 or more satisfies the
        /// test.
        /// </summary>
        public static int ModeSmoothingSettingValue { get; set; }
        /// <summary>
        /// The running sums are doubles, so adding up to 128 float packets keeps more precision
        /// than float sums would; each average is narrowed back to float when the window closes.
        /// </summary>
        public static double forwardPowerValue_ = 0, reflectedPowerValue_ = 0, peakPowerValue_ = 0, burstPowerValue_ = 0, crestFactorValue_ = 0; 
    }
}
