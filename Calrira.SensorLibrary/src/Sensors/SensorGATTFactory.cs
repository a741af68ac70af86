/*
 * Turns a GATT sensor stream into a Sensor by walking its services once. The device information
 * service supplies the model, serial and firmware, plus a model family taken from the system ID.
 * The data service's characteristics are matched by UUID against two static tables that yield
 * reading handlers and device functions. If the stream is not a GATT stream, or any of the four
 * identity values is missing, no sensor is produced. Each read pass carries a sequence id, so
 * every handler reads its characteristic at most once per pass and the derived match handler can
 * reuse the power values fetched in that pass.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Calrira.SensorLibrary.Config;
using Calrira.SensorLibrary.Sensors.Properties;
using Calrira.Utilities;
using Nito.AsyncEx;
using static Calrira.SensorLibrary.SensorStream;
using static Calrira.SensorLibrary.SensorStream.GATTSensorStream;

namespace Calrira.SensorLibrary.Sensors
{
    public sealed class SensorGATTFactory : ISensorFactory
    {
        /*
         * https://www.bluetooth.com/specifications/gatt/services
         * https://www.bluetooth.com/specifications/gatt/characteristics
         * https://www.bluetooth.com/specifications/gatt/descriptors
         */

        private static readonly Guid DeviceInformationServiceUUID = From16BitStandardUUID(0x180A); // 6154
          /// <summary>
          /// Device information characteristics read as identity strings; they are compared only
          /// against characteristics inside the device information service.
          /// </summary>
          private static readonly Guid ModelNumberUUID = From16BitStandardUUID(0x2A24);            // 10788
          private static readonly Guid SerialNumberUUID = From16BitStandardUUID(0x2A25);           // 10789
          private static readonly Guid FirmwareRevisionUUID = From16BitStandardUUID(0x2A26);       // 10790
          /// <summary>
          /// System ID is read as raw bytes, not as a string; its low five bytes become the model
          /// family.
          /// </summary>
          private static readonly Guid SystemIDUUID = From16BitStandardUUID(0x2A23);               // 10787
          /// <summary>
          /// Valid range descriptor of a reading characteristic; the value parsed from it becomes
          /// the reading's maximum, and a reading characteristic without it is left out.
          /// </summary>
          private static readonly Guid ValidRangeDescriptorUUID = From16BitStandardUUID(0x2906);    // 10502

        /// <summary>
        /// Maps data-service characteristic UUIDs to async factories that build a reading handler
        /// for that characteristic; a factory may yield null, and the discovery loop then skips the
        /// characteristic.
        /// </summary>
        private static readonly IReadOnlyDictionary<Guid,
            Func<IGATTCharacteristic, Task<ReadingHandler>>>
            ReadingFactories = new Dictionary<Guid,
                Func<IGATTCharacteristic, Task<ReadingHandler>>>(new GuidComparer())
            {
                {
                    From16BitCalriraUUID(0x1522), // 5410
                    CreateFloatReadingHandlerFactory(ReadingIDs.ForwardAveragePower, ReadingNames.ForwardAveragePower,
                        UnitKind.Power.Watts)
                },
                {
                    From16BitCalriraUUID(0x1523), // 5411
                    CreateFloatReadingHandlerFactory(ReadingIDs.ReflectedAveragePower,
                        ReadingNames.ReflectedAveragePower, UnitKind.Power.Watts)
                },
                {
                    From16BitCalriraUUID(0x1524), // 5412
                    CreateFloatReadingHandlerFactory(ReadingIDs.Temperature, ReadingNames.Temperature,
                        UnitKind.Temperature.Celsius)
                }
            };

        /// <summary>
        /// These factories work in two stages: the outer call captures the characteristic during
        /// discovery, and the returned function is called later with the finished sensor, since the
        /// sensor does not exist until discovery ends. A UUID here is consulted only when it is
        /// absent from ReadingFactories.
        /// </summary>
        private static readonly IReadOnlyDictionary<Guid, Func<IGATTCharacteristic, Func<GATTSensor,
            IDeviceFunction>>> DeviceFunctionFactories = new Dictionary<Guid, Func<IGATTCharacteristic,
            Func<GATTSensor, IDeviceFunction>>>(new GuidComparer())
        {
            {
                From16BitCalriraUUID(0x1525), // 5413
                CreateDeviceFunctionFactory(DeviceFunctionIDs.ZeroCalibration, DeviceFunctionNames.ZeroCalibration)
            }
        };

        /// <summary>
        /// Only this service and the device information service are inspected; characteristics of
        /// any other service are ignored.
        /// </summary>
        private static readonly Guid CalriraDataServiceUUID = From16BitCalriraUUID(0x1521); // 5409

        /// <summary>
        /// The discovery lambda is invoked at once and its task is handed to TimeoutAfter with a
        /// limit of 5000, so the whole walk, including every characteristic and descriptor read,
        /// shares that single limit.
        /// </summary>
        public Task<Option<Sensor>> CreateSensor(SensorStream stream) => Calrira.Utilities.TaskExtensions.TimeoutAfter(
            new Func<Task<Option<Sensor>>>(async () =>
            {
                // A stream of any other kind yields None rather than an exception.
                if (!(stream is GATTSensorStream gattStream))
                    return Option.None<Sensor>();

                // embedded bluetooth devices likely have the following services:
                // Generic Attribute [1801]
                // Device Information [180A]
                // Immediate Alert [1802] (Optional)
                // Link Loss [1803] (Optional)
                // TX Power [1804] (Optional)

                string model = null;
                // All four identity values start null and must all be set by the end of the walk;
                // if a characteristic appears more than once, the last value read wins.
                string modelFamily = null;
                string serialNumber = null;
                string firmwareVersion = null;

                // Handlers are appended in the order their characteristics are listed, and that
                // order becomes the order of results in each ReadValues pass.
                var readingHandlers = new List<ReadingHandler>();
                var deviceFunctionFactories = new List<Func<GATTSensor, IDeviceFunction>>();

                // Guid values are not compile-time constants, so each case compares against a
                // static field in a when guard; a service matching neither case passes through the
                // switch untouched.
                foreach (var service in gattStream.GATTServices)
                {
                    var serviceUUID = service.UUID;

                    switch (serviceUUID)
                    {
                        case var _ when serviceUUID == DeviceInformationServiceUUID:
                            foreach (var ch in service.Characteristics)
                                switch (ch.UUID)
                                {
                                    case var chUUID when chUUID == ModelNumberUUID:
                                        model = ParseStringValue(await ch.ReadValue());
                                        break;

                                    case var chUUID when chUUID == SerialNumberUUID:
                                        serialNumber = ParseStringValue(await ch.ReadValue());
                                        break;

                                    case var chUUID when chUUID == FirmwareRevisionUUID:
                                        firmwareVersion = ParseStringValue(await ch.ReadValue());
                                        break;

                                    // Example: bytes 01 02 03 04 05 are assembled least
                                    // significant first into 0x0504030201, giving "504030201"; the
                                    // hex is uppercase with no leading zeros, and bytes past index
                                    // 4 are ignored.
                                    case var chUUID when chUUID == SystemIDUUID:
                                        var bytes = await ch.ReadValue();
                                        // With fewer than five bytes the model family stays null,
                                        // and the sensor then comes back as None below.
                                        if (bytes.Length >= 5)
                                            modelFamily =
                                                (((ulong) bytes[4]) << 32 |
                                                 ((ulong) bytes[3]) << 24 |
                                                 ((ulong) bytes[2]) << 16 |
                                                 ((ulong) bytes[1]) << 8 |
                                                 bytes[0])
                                                .ToString("X", CultureInfo.InvariantCulture);
                                        // may be null, e.g. with XLT-BC-FT, but LTT-BC-FT works fine
                                        break;
                                }

                            break;

                        case var _ when serviceUUID == CalriraDataServiceUUID:
                            foreach (var ch in service.Characteristics)
                            {
                                // A characteristic is tried as a reading first and as a device
                                // function only if no reading factory matches; characteristics in
                                // neither table are skipped.
                                if (ReadingFactories.TryGetValue(ch.UUID, out var readingHandlerFactory))
                                {
                                    // The factory reads the valid range descriptor, so this await
                                    // does device I/O for each reading characteristic; a null
                                    // result means no descriptor was found.
                                    var readingHandler = await readingHandlerFactory(ch);
                                    if (readingHandler != null) readingHandlers.Add(readingHandler);
                                }
                                else if (DeviceFunctionFactories.TryGetValue(ch.UUID, out var deviceFunctionFactory))
                                {
                                    var newDeviceFunctionFactory = deviceFunctionFactory(ch);
                                    if (newDeviceFunctionFactory != null)
                                        deviceFunctionFactories.Add(newDeviceFunctionFactory);
                                }
                            }

                            break;
                    }
                }

                // A stream lacking the device information service, or any one of these four
                // values, produces None even when data characteristics were found.
                if (model == null || modelFamily == null || firmwareVersion == null || serialNumber == null)
                    return Option.None<Sensor>();

                // Runs after every data characteristic has been collected, because the match
                // handler needs both power handlers and is placed relative to their positions.
                CreateMatchReadingHandler(readingHandlers);

                // The device function factories are still unbound at this point; GATTSensor binds
                // them to itself in its constructor.
                return Option.Some<Sensor>(new GATTSensor(gattStream, model, new ModelFamily(modelFamily), serialNumber,
                    firmwareVersion, readingHandlers, deviceFunctionFactories));
            })(), 5000);

        /// <summary>
        /// Puts the 16-bit value in the first GUID field and fills the rest with a fixed base; for
        /// example, 0x2A24 becomes 00002a24-0000-1000-8000-00805f9b34fb.
        /// </summary>
        private static Guid From16BitStandardUUID(ushort uuid) =>
            new Guid(uuid, 0, 0x1000, 0x80, 0x00, 0x00, 0x80, 0x5F, 0x9B, 0x34, 0xFB);

        /// <summary>
        /// Same layout as From16BitStandardUUID with a different fixed remainder, so the data UUIDs
        /// in this class differ only in their first field, 0x1521 to 0x1525.
        /// </summary>
        private static Guid From16BitCalriraUUID(ushort uuid) =>
            new Guid(uuid, 0x4232, 0x3FBF, 0xC5, 0x43, 0xD2, 0x7C, 0xAD, 0xBF, 0xD3, 0x21);

        private static Func<IGATTCharacteristic, Task<ReadingHandler>> CreateFloatReadingHandlerFactory(
            ReadingID readingID, string readingName, NumUnit unit) =>
            async ch =>
            {
                // Only the first valid range descriptor counts; any further ones are ignored.
                var descriptor = ch.Descriptors.FirstOrDefault(desc => desc.UUID == ValidRangeDescriptorUUID);
                // The maximum is parsed from byte offset 4 of the descriptor value, whereas live
                // readings are parsed from offset 0 of the characteristic value.
                var maxValue = descriptor == null
                    ? (double?)null
                    : ParseFloatValue(await descriptor.ReadValue(), 4);
                // Without a maximum the factory returns null instead of a handler, so no float
                // reading is created without a bound.
                return maxValue.HasValue
                    ? new FloatReadingHandlerGATT(ch, readingID, readingName, unit, maxValue.Value) as ReadingHandler
                    : null;
            };

        /// <summary>
        /// For a given characteristic this returns a function that builds a new DeviceFunctionGATT
        /// for a sensor, so each function holds both the characteristic it writes and the sensor
        /// whose lock it takes.
        /// </summary>
        private static Func<IGATTCharacteristic, Func<GATTSensor, IDeviceFunction>> CreateDeviceFunctionFactory(
            DeviceFunctionID id,
            string
                name) =>
            ch => sensor =>
                new GATTSensor.DeviceFunctionGATT(sensor, ch, id, name);


        /// <summary>
        /// Finds the first forward and reflected power float handlers and, once both have been
        /// seen, inserts one MatchReadingHandler directly after the later of the two, then stops.
        /// Example: [forward, temperature, reflected] has both found at index 2, so the match goes
        /// in at index 3; [reflected, forward] puts it at index 2. If either is missing, the list
        /// is unchanged.
        /// </summary>
        private static void CreateMatchReadingHandler(List<ReadingHandler> readingHandlers)
        {
            FloatReadingHandler forwardHandler = null;
            FloatReadingHandler reflectedHandler = null;
            for (var i = 0; i < readingHandlers.Count; i++)
            {
                // Non-float handlers cannot feed the match calculation and are passed over.
                if (!(readingHandlers[i] is FloatReadingHandler handler))
                    continue;
                if (handler.Reading.ID == ReadingIDs.ForwardAveragePower)
                    forwardHandler = handler;
                else if (handler.Reading.ID == ReadingIDs.ReflectedAveragePower)
                    reflectedHandler = handler;

                // Inserting and then breaking at once keeps the loop from visiting the new handler
                // and allows at most one match handler.
                if (forwardHandler == null || reflectedHandler == null) continue;
                var matchHandler = new MatchReadingHandler(forwardHandler, reflectedHandler);
                // Have match handler come immediately after the reflected handler,
                // to avoid a potential infinite loop of waiting for a new reading from the last characteristic, 
                // but getting stuck if reflected isn't the last handler
                readingHandlers.Insert(i + 1, matchHandler);
                break;
            }
        }

        /// <summary>
        /// One entry in a sensor's result list: Reading describes the value, and CreateResult
        /// produces it for a given pass and timestamp.
        /// </summary>
        private abstract class ReadingHandler
        {
            public abstract Reading Reading { get; }

            public abstract Task<ReadingResult> CreateResult(int sequenceId, DateTime timestamp);
        }

        /// <summary>
        /// Narrows results to DoubleResult so the match handler can read the numeric values of the
        /// power handlers; subclasses implement only DoubleReading and CreateDoubleResult, and the
        /// sealed overrides route the base members to them.
        /// </summary>
        private abstract class FloatReadingHandler : ReadingHandler
        {
            public abstract Reading.DoubleReading DoubleReading { get; }

            public sealed override Reading Reading => DoubleReading;

            public sealed override async Task<ReadingResult> CreateResult(
                int sequenceId,
                DateTime timestamp) => await CreateDoubleResult(sequenceId, timestamp);

            public abstract Task<ReadingResult.DoubleResult> CreateDoubleResult(
                int sequenceId,
                DateTime timestamp);
        }

        /// <summary>
        /// Reads one characteristic and caches its result per sequence id: the first call in a pass
        /// reads the device, and later calls with the same id return the cached result with its
        /// original timestamp.
        /// </summary>
        private sealed class FloatReadingHandlerGATT : FloatReadingHandler
        {
            private readonly IGATTCharacteristic characteristic;
            private readonly double maxValue;

            private ReadingResult.DoubleResult lastResult;
            /// <summary>
            /// Starts at 0 while sensors count from 1, and the null check on lastResult forces a
            /// read on the first call whatever id is passed.
            /// </summary>
            private int lastSequenceId;

            public FloatReadingHandlerGATT(IGATTCharacteristic characteristic, ReadingID id, string name, NumUnit unit,
                double maxValue)
            {
                this.characteristic = characteristic;
                this.maxValue = maxValue;
                DoubleReading = new Reading.DoubleReading(id, name, unit);
            }

            public sealed override Reading.DoubleReading DoubleReading { get; }

            public override async Task<ReadingResult.DoubleResult> CreateDoubleResult(
                int sequenceId,
                DateTime timestamp)
            {
                // A different id always triggers a fresh read, so a result is never reused across
                // passes; repeated calls within one pass reach the device only once.
                if (sequenceId != lastSequenceId || lastResult == null)
                {
                    var bytes = await characteristic.ReadValue();
                    var value = ParseFloatValue(bytes, 0);
                    lastResult = new ReadingResult.DoubleResult(DoubleReading, value, maxValue, timestamp);
                    lastSequenceId = sequenceId;
                }

                return lastResult;
            }
        }

        /// <summary>
        /// Derives a reflection coefficient reading from two power handlers rather than from a
        /// characteristic; it is created only when both exist.
        /// </summary>
        private sealed class MatchReadingHandler : FloatReadingHandler
        {
            private readonly FloatReadingHandler forwardPowerHandler;
            private readonly FloatReadingHandler reflectedPowerHandler;

            /// <summary>
            /// Fixed maximum reported with every match result, in place of a descriptor-derived
            /// bound.
            /// </summary>
            private const double maxValue = 1;

            private ReadingResult.DoubleResult lastResult;
            private int lastSequenceId;

            public override Reading.DoubleReading DoubleReading { get; } =
                new Reading.DoubleReading(ReadingIDs.Match, ReadingNames.Match,
                    UnitKind.Match.ReflectionCoefficient);

            public MatchReadingHandler(FloatReadingHandler forwardPowerHandler,
                FloatReadingHandler reflectedPowerHandler)
            {
                this.forwardPowerHandler = forwardPowerHandler;
                this.reflectedPowerHandler = reflectedPowerHandler;
            }

            public override async Task<ReadingResult.DoubleResult> CreateDoubleResult(
                int sequenceId,
                DateTime timestamp)
            {
                // Both power handlers are called with the same sequence id; since they cache per
                // id and sit earlier in the list, in a normal pass they return the values already
                // read instead of reading the device again.
                if (sequenceId != lastSequenceId || lastResult == null)
                {
                    ReadingResult.DoubleResult forwardPowerResult =
                        await forwardPowerHandler.CreateDoubleResult(sequenceId, timestamp);
                    ReadingResult.DoubleResult reflectedPowerResult =
                        await reflectedPowerHandler.CreateDoubleResult(sequenceId, timestamp);
                    var value = CommonOperations.CalculateMatchReflectionCoeff(forwardPowerResult.Value,
                            reflectedPowerResult.Value);
                    lastResult = new ReadingResult.DoubleResult(DoubleReading, value, maxValue, timestamp);
                    lastSequenceId = sequenceId;
                }

                return lastResult;
            }
        }

        /// <summary>
        /// Sensor built from the discovered handlers, with one fixed mode listing every handler's
        /// reading, an in-memory offset config, a smoothing config exposed as a number, and device
        /// functions bound to this sensor.
        /// </summary>
        private sealed class GATTSensor : Sensor
        {
            private readonly OffsetConfig offsetConfig;
            private readonly SmoothingConfig smoothingConfig;
            private readonly GATTSensorStream stream;

            private readonly IReadOnlyList<ReadingHandler> readingHandlers;
            /// <summary>
            /// Shared by ReadValues, DeviceFunctionGATT.Run and both configs through SensorLock, so
            /// a characteristic write cannot land in the middle of a read pass.
            /// </summary>
            private readonly AsyncLock Lock = new AsyncLock();
            private readonly GATTMode mode;
            /// <summary>
            /// Starts at 1 and rises by one per completed pass; handlers use it only to tell passes
            /// apart.
            /// </summary>
            private int sequenceId = 1;

            public GATTSensor(GATTSensorStream stream, string model, ModelFamily modelFamily, string serialNumber,
                string firmwareVersion, IReadOnlyList<ReadingHandler> readingHandlers,
                IReadOnlyList<Func<GATTSensor, IDeviceFunction>> deviceFunctionFactories)
            {
                this.stream = stream;
                this.readingHandlers = readingHandlers;
                Model = model;
                ModelFamily = modelFamily;
                Serial = serialNumber;
                FirmwareVersion = firmwareVersion;
                offsetConfig = new OffsetConfig(this);
                smoothingConfig = new SmoothingConfig(this);

                // Binds each factory to this sensor once; the functions only store the reference,
                // so Modes and the configs being assigned afterwards does not affect them.
                GlobalDeviceFunctions = deviceFunctionFactories.Select(factory => factory(this)).ToList().AsReadOnly();

                // The mode's readings follow handler order, match reading included, so they line
                // up index for index with each ReadValues result list.
                mode = new GATTMode(readingHandlers.Select(handler => handler.Reading).ToList());
                Modes = new[] {mode}.AsReadOnly();
                GlobalConfigs = new IEditableConfig[] {offsetConfig}.AsReadOnly();
                GlobalConfigsPnP = new IEditableConfig[] { };
            }

            public override string Model { get; }
            public override ModelFamily ModelFamily { get; }
            public override string Serial { get; }
            public override string FirmwareVersion { get; }

            /// <summary>
            /// Converts the decimal offset to double; it is 0 until the config is changed.
            /// </summary>
            public override double OffsetSettingValue => (double) offsetConfig.ConfigValueInternal;

            /// <summary>
            /// Choice names are the strings "0" to "128", so parsing the current name yields the
            /// smoothing count; for example, ID_32 gives 32, and the default first choice gives 0.
            /// </summary>
            public override int SmoothingSettingValue => int.Parse(smoothingConfig.Value.Name);

            public sealed override bool DataReady { get; set; }

            public override SensorStream Stream => stream;

            public override IReadOnlyList<IEditableConfig> GlobalConfigs { get; }

            public sealed override IReadOnlyList<IEditableConfig> GlobalConfigsPnP { get; }

            public sealed override IReadOnlyList<IDeviceFunction> GlobalDeviceFunctions { get; }

            public override IReadOnlyList<SensorMode> Modes { get; }
            public override SensorMode CurrentMode => mode;

            /// <summary>
            /// The sensor has a single mode, so switching completes at once without doing anything.
            /// </summary>
            public sealed override Task SetCurrentMode(SensorMode mode) => Task.FromResult(0);

            /// <summary>
            /// Produces one result per handler, in handler order, all stamped with the same local
            /// time taken before any read.
            /// </summary>
            public override async Task<IReadOnlyList<ReadingResult>> ReadValues()
            {
                using (await Lock.LockAsync())
                {
                    var results = new List<ReadingResult>(readingHandlers.Count);
                    var timestamp = DateTime.Now;
                    foreach (var readingHandler in readingHandlers)
                        results.Add(await readingHandler.CreateResult(sequenceId, timestamp));

                    // Incremented only after every handler has run, so all handlers in one pass
                    // see the same id and the next pass forces fresh reads.
                    sequenceId = sequenceId + 1;
                    return results;
                }
            }

            /// <summary>
            /// Single default mode with no mode-specific configs or functions; its readings are
            /// those of the handlers.
            /// </summary>
            private sealed class GATTMode : SensorMode
            {
                public GATTMode(IReadOnlyList<Reading> readings) : base(ModeIDs.Default, ModeNames.Default, readings,
                    new IEditableConfig[0], new IDeviceFunction[0]) { }
            }

            /// <summary>
            /// Keeps the input offset only in configValue on this object; OnUpdated does nothing,
            /// so a change is written nowhere else and is read back through OffsetSettingValue.
            /// </summary>
            private sealed class OffsetConfig : RangedConfig
            {
                private readonly GATTSensor sensor;
                private decimal configValue;

                public OffsetConfig(GATTSensor sensor) { this.sensor = sensor; }

                internal decimal ConfigValueInternal => configValue;

                public override string Description => Resources.Configuration_InputOffset_Description;

                public override ConfigID ID => ConfigIDs.InputOffset;
                public override string Name => ConfigNames.InputOffset;

                public override bool InvalidatesDevice => false;

                public override bool IsPersistentConfig => false;

                /// <summary>
                /// The allowed range is -300 to 300 decibels, with fractions permitted.
                /// </summary>
                public override decimal Min => -300m;

                public override decimal Max => 300m;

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
            /// Smoothing choices kept in memory only; OnUpdated does nothing, and the selected
            /// choice's name is parsed by SmoothingSettingValue.
            /// </summary>
            private sealed class SmoothingConfig : ChoiceConfig
            {
                public static readonly ChoiceID ID_0 = new ChoiceID("0");
                public static readonly ChoiceID ID_8 = new ChoiceID("8");
                public static readonly ChoiceID ID_16 = new ChoiceID("16");
                public static readonly ChoiceID ID_32 = new ChoiceID("32");
                public static readonly ChoiceID ID_64 = new ChoiceID("64");
                public static readonly ChoiceID ID_128 = new ChoiceID("128");

                private readonly GATTSensor sensor;

                public SmoothingConfig(GATTSensor sensor)
                {
                    Choices = new[]
                    {
                        new Choice(ID_0, "0"),
                        new Choice(ID_8, "8"),
                        new Choice(ID_16, "16"),
                        new Choice(ID_32, "32"),
                        new Choice(ID_64, "64"),
                        new Choice(ID_128, "128")
                    }.AsReadOnly();
                    this.sensor = sensor;
                    // Starts on the first choice, so smoothing is 0 until it is changed.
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

            /// <summary>
            /// Triggers a device action by writing to one characteristic; the characteristic comes
            /// from discovery and the parent sensor from the binding step in the GATTSensor
            /// constructor.
            /// </summary>
            public class DeviceFunctionGATT : IDeviceFunction
            {
                private readonly IGATTCharacteristic ch;
                private readonly GATTSensor parent;

                public DeviceFunctionGATT(GATTSensor parent, IGATTCharacteristic ch, DeviceFunctionID id, string name)
                {
                    this.parent = parent;
                    this.ch = ch;
                    ID = id;
                    Name = name;
                }

                public DeviceFunctionID ID { get; }

                public string Name { get; }

                public async Task Run()
                {
                    using (await parent.Lock.LockAsync())
                    {
                        // Writes a single byte of value 1 while holding the sensor lock, so it
                        // waits for any running read pass to finish first.
                        await ch.WriteValue(new byte[] {1});
                    }
                }
            }
        }

        /// <summary>
        /// Delegates to Guid's own Equals and GetHashCode, so lookups in the two factory tables
        /// behave as with the default comparer.
        /// </summary>
        private class GuidComparer : IEqualityComparer<Guid>
        {
            public bool Equals(Guid x, Guid y) => x.Equals(y);

            public int GetHashCode(Guid obj) => obj.GetHashCode();
        }
    }
}
