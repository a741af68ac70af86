/*
 * Detects a sensor on an SCPI stream by its identification reply, downloads an XML plug-and-play
 * description from it in numbered blocks, and builds a sensor whose modes, readings, settings and
 * device functions come from that description. CreateSensor drives detection, ReadPnPFile supplies
 * the XML, and the nested SensorPnP turns the parsed instrument into config, mode and reading
 * objects through visitor factories. ReadValues waits for a status bit and then asks each reading
 * of the current mode for its result. Datasets, single queries and readings cache by a shared
 * sequence id, so each device query runs once per cycle, and derived match and pulse readings
 * reuse those cached results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Calrira.SensorLibrary.Config;
using Calrira.SensorLibrary.Errors;
using Calrira.SensorLibrary.PulseAnalysis;
using Calrira.SensorLibrary.Sensors.PlugAndPlay;
using Calrira.SensorLibrary.Sensors.Properties;
using Calrira.Utilities;
using MoreLinq;
using Nito.AsyncEx;

namespace Calrira.SensorLibrary.Sensors
{
    /// <summary>
    /// Holds no fields, so one instance can serve any number of CreateSensor calls. Each successful
    /// call builds an independent SensorPnP.
    /// </summary>
    public sealed class SensorPnPFactory : ISensorFactory
    {
        /// <summary>
        /// Returns None when the stream is not an SCPI stream or when the identification reply does
        /// not have the expected shape, so those cases cost no PnP traffic. Once the reply is
        /// accepted, failures are not turned into None. A missing PnP file, XML that does not load
        /// or parse, or a file the sensor constructor rejects all surface as exceptions from the
        /// returned task.
        /// </summary>
        public async Task<Option<Sensor>> CreateSensor(SensorStream stream)
        {
            // A null stream also takes this path, because the as cast of null yields null.
            if((stream as SensorStream.SCPISensorStream) is null)
                return Option.None<Sensor>();

            // The type is checked above, so this cast cannot throw.
            var scpi = (SensorStream.SCPISensorStream) stream;

            // Since some sensors don't release the communications port until they are ready to answer the query,
            // we use a timeout.
            var timeout = new TimeoutHandler(60000);
            // Each failed clear-and-query attempt waits 1000 ms and then retries. While the
            // handler has not timed out, the exception filter swallows the failure. Once it has
            // timed out, the filter is false and the last exception propagates out of CreateSensor
            // instead of becoming None.
            string id;
            while (true) {
                try {
                    // Read the identification string
                    await scpi.ClearDevice();
                    // id is assigned only by a successful query, and break is the only normal way
                    // out of the loop, so id is set once the loop ends.
                    id = await scpi.Query("*IDN?");
                    break;
                } catch (Exception) when (!timeout.HasTimedout) {
                    await Task.Delay(1000);
                }
            }

            // A valid reply has four comma-separated fields with the manufacturer first. The
            // model, serial and firmware follow at indexes 1 to 3.
            var components = id.TrimEnd().Split(',');

            // For example, a reply with three fields, or one with four fields but another first
            // field, returns None before any PnP command is sent. TrimEnd removes the line ending,
            // so the firmware field at index 3 carries none.
            if (components.Length != 4 || components[0] != "CALRIRA") {
                return Option.None<Sensor>();
            }

            // The file is fetched only after the identification check passes. If the device
            // reports no file, the exception from ReadPnPFile propagates instead of producing
            // None.
            var pnpData = await ReadPnPFile(scpi);

            // Read the PNP file and process.
            var instrument = await Task.Run(()=> PnPParser.ParseBInstrument(XDocument.Load(pnpData).Root));

            // The constructor takes model, serial and firmware from fields 1 to 3 and builds all
            // modes, readings and configs from the parsed instrument. It throws on content it
            // cannot map, such as an unknown field type or a file in which every mode has an
            // enable command.
            var sensor = new SensorPnP(scpi, instrument, components);

            // The device is cleared and reset before the enable mask is set and the settings are
            // read. The cached config values then reflect the post-reset state.
            await scpi.SendCommand("*CLS");
            await scpi.SendCommand("*RST");

            // Both steps use the starting mode chosen in the constructor. They run without the
            // sensor lock, because the sensor has not yet been returned and no other caller can
            // reach it. If either step fails, the exception propagates and no sensor is returned.
            await sensor.UpdateReadingEnableMask();
            await sensor.ReadSensorConfig();

            // The sensor is upcast to the abstract Sensor type that the factory interface works
            // with.
            return Option.Some<Sensor>(sensor);
        }

        /// <summary>
        /// Returns a MemoryStream positioned at 0 that holds every block, concatenated in block
        /// order, and the caller takes ownership of it. It throws when the device reports no PnP
        /// file. int.Parse throws FormatException if either count reply is not an integer.
        /// </summary>
        private async Task<MemoryStream> ReadPnPFile(SensorStream.SCPISensorStream stream)
        {
            // Read whether or not the sensor has a PnPfile
            if (int.Parse(await stream.Query("PNP:AVA?"), CultureInfo.InvariantCulture) == 0)
            {
                // This plain Exception is not caught in CreateSensor, so detection fails with it.
                throw new Exception("Device has no PnP file.");
            }

            // The stream starts empty and grows as each block is written.
            var xmlData=new MemoryStream();

            // Read the PnPfile XML document from the device.
            string pnpBlocksString = await stream.Query("PNP:FILE:BLOC:TOT?");
            // int.Parse in its default integer style allows surrounding whitespace, so a trailing
            // line ending needs no trimming. A total of 0 skips the loop and returns an empty
            // stream, which then fails to load as XML.
            var pnpBlocks = int.Parse(pnpBlocksString, CultureInfo.InvariantCulture);
            // Block numbers are 1-based and inclusive. Each block is selected and then read, and
            // the blocks are appended in order to form one XML document.
            for (int blockNum = 1; blockNum <= pnpBlocks; blockNum++)

            {
                // The block number is sent as invariant text. With a total of 3, the device is
                // sent NUMB 1, NUMB 2 and NUMB 3, each followed by one data query.
                await stream.SendCommand($"PNP:FILE:BLOC:NUMB {blockNum.ToString(CultureInfo.InvariantCulture)}");
                // QueryBlockData returns the raw bytes of the selected block. They are appended
                // without any separator, so the blocks must together form one XML text.
                var blockData = await stream.QueryBlockData("PNP:FILE:BLOC:DATA?");
                xmlData.Write(blockData,0,blockData.Length);
            }

            // The stream is rewound so that XDocument.Load reads from the start.
            xmlData.Position = 0;
            return xmlData;
        }

        /// <summary>
        /// The sensor built from a PnP file. Everything except the current mode, the sequence id,
        /// DataReady and the per-cycle caches is fixed at construction. The nested classes keep a
        /// reference back to this sensor to reach its stream and lock.
        /// </summary>
        private class SensorPnP : Sensor
        {
            private readonly OffsetConfig offsetConfig;
            private readonly SmoothingConfig smoothingConfig;
            private readonly BInstrument bInstrument;
            /// <summary>
            /// The one stream that every nested reading, dataset, config and device function uses
            /// for its commands and queries.
            /// </summary>
            private readonly SensorStream.SCPISensorStream stream;
            /// <summary>
            /// Taken by SetCurrentMode, ReadValues and device functions. It is also handed to the
            /// offset, smoothing and PnP configs through their SensorLock property.
            /// </summary>
            private readonly AsyncLock Lock = new AsyncLock();
            /// <summary>
            /// Starts at 1, so it differs from the default lastSequenceId of 0 in every cache.
            /// ReadValues advances it after each fully successful cycle, and every cache compares
            /// against it to decide whether to query the device again.
            /// </summary>
            private int sequenceId = 1;

            /// <summary>
            /// id is the split identification reply, and indexes 1 to 3 must exist. The order of
            /// steps matters: Model is set before ModelFamily, the dataset dictionaries are built
            /// before the measurement visitor that resolves names against them, and Modes is built
            /// before the starting mode is chosen from it.
            /// </summary>
            public SensorPnP(SensorStream.SCPISensorStream stream, BInstrument bInstrument, string[] id)
            {
                this.stream = stream;
                this.bInstrument = bInstrument;

                Model = id[1];

                // modelFamily

                var modelSeriesEnd = Model.IndexOf('-');

                // For model text "AB-12" the family is "AB". Only the first hyphen counts, so
                // "AB-12-C" also gives "AB". Without a hyphen the whole model is the family.
                if (modelSeriesEnd < 0)
                    ModelFamily = new ModelFamily(Model);
                else
                    ModelFamily = new ModelFamily(Model.Substring(0, modelSeriesEnd));

                // Serial and firmware are stored as reply text, without any parsing.
                Serial = id[2];
                FirmwareVersion = id[3];

                // Both configs take this sensor so they can use its lock. smoothingConfig also
                // backs SmoothingSettingValue.
                offsetConfig = new OffsetConfig(this);
                smoothingConfig = new SmoothingConfig(this);

                // One wrapper is made per device function in the file, in file order. These
                // functions belong to the sensor as a whole, and each mode adds its own list
                // below.
                GlobalDeviceFunctions = bInstrument.DeviceFunctions.Select(devFunc => new PnPDeviceFunction(this, devFunc)).ToList().AsReadOnly();

                // One visitor serves the global configs and the configs of every mode. Each Visit
                // call returns a new wrapper object.
                var factoryConfigVisitor = new FactoryConfigVisitor(this);
                // These wrappers are typed as IPnPConfig so that ReadSensorConfig can refresh them
                // from the device. They are exposed through GlobalConfigsPnP, separately from
                // GlobalConfigs.
                _globalConfigsPnP = bInstrument.ConfigurationParameters.Select(config => config.Visit(factoryConfigVisitor)).ToList().AsReadOnly();

                // ToDictionary throws if the file declares two datasets with the same name.
                var binaryDatasets = bInstrument.BinaryDatasets.ToDictionary(dataset => dataset.Name, CreateBinaryDataset);
                // Binary and text datasets are kept in separate dictionaries, so the same name may
                // appear once in each. Each dictionary holds one dataset object per name, and that
                // object is shared by every reading in every mode that refers to it.
                var textDatasets = bInstrument.TextDatasets.ToDictionary(dataset => dataset.Name, CreateTextDataset);

                // The visitor resolves the dataset and field names of each measurement against
                // these dictionaries. An unknown name throws KeyNotFoundException while the sensor
                // is being built.
                var factoryMeasurementVisitor = new FactoryMeasurementVisitor(this, binaryDatasets, textDatasets);
                // Each file mode becomes a PnPMode with its own readings, configs and device
                // functions. Readings are created per mode while the datasets behind them are
                // shared. This works because the sequence id belongs to the sensor, not to a mode.
                var modes = bInstrument.Modes.Select(mode => new PnPMode(new ModeID(mode.Name), mode.Label, mode.EnableCommand, mode.InitCommand, CreatePnPReadings(mode, factoryMeasurementVisitor), mode.ConfigurationParameters.Select(config => config.Visit(factoryConfigVisitor)).ToList().AsReadOnly(), mode.Functions.Select(devFunc => new PnPDeviceFunction(this, devFunc)).ToList().AsReadOnly())).ToList().AsReadOnly();
                Modes = modes;

                // Only the offset is exposed as a global config here. Smoothing stays at its
                // default choice.
                GlobalConfigs = new IEditableConfig[] 
                {
                    offsetConfig,
                }.AsReadOnly();

                // The starting mode is the first one without an enable command. First throws if
                // the file defines none.
                currentMode = modes.First(mode => !mode.EnableCommand.HasValue);
            }

            #region IDevice Implementation

            /// <summary>
            /// These identification values are set once in the constructor from the reply fields.
            /// </summary>
            public override string Model { get; }
            public override ModelFamily ModelFamily { get; }
            public override string Serial { get; }
            public override string FirmwareVersion { get; }
            /// <summary>
            /// The offset lives only in this object. Its OnUpdated sends nothing to the device.
            /// </summary>
            public override double OffsetSettingValue => (double) offsetConfig.ConfigValueInternal;
            /// <summary>
            /// The choice name is the numeric text, so "16" parses to 16.
            /// </summary>
            public override int SmoothingSettingValue => int.Parse(smoothingConfig.Value.Name);
            public override bool DataReady { get; set; }

            /// <summary>
            /// Exposes the SCPI stream through the base SensorStream type.
            /// </summary>
            public override SensorStream Stream => stream;

            public override IReadOnlyList<IDeviceFunction> GlobalDeviceFunctions { get; }

            

            public override IReadOnlyList<IEditableConfig> GlobalConfigs { get; }

            private readonly IReadOnlyList<IPnPConfig> _globalConfigsPnP;
            /// <summary>
            /// IReadOnlyList is covariant, so the IPnPConfig list is returned as a list of
            /// IEditableConfig without being copied.
            /// </summary>
            public override IReadOnlyList<IEditableConfig> GlobalConfigsPnP => _globalConfigsPnP;
            
            /// <summary>
            /// Starts as the mode without an enable command that the constructor picked. After
            /// construction, only SetCurrentMode replaces it, and it does so under the lock. Reads,
            /// device functions, config refresh and the enable mask all work from this field.
            /// </summary>
            private PnPMode currentMode;
            public override SensorMode CurrentMode => currentMode;

            /// <summary>
            /// SetCurrentMode, ReadValues and device functions call it after taking the lock. The
            /// PnP configs call it at the start of OnUpdated.
            /// </summary>
            private void CheckNotFinished()
            {
                // Every device access after disposal throws DeviceFinishedException instead of
                // using the stream.
                if (IsDisposed)
                    throw new DeviceFinishedException();
            }

            /// <summary>
            /// Validates the mode. Then, under the lock, it disables the old mode, switches,
            /// enables the new mode and reprograms the enable mask. Selecting the mode that is
            /// already current still sends its disable and enable commands, if it has them.
            /// </summary>
            public override async Task SetCurrentMode(SensorMode mode)
            {
                // The mode must come from this sensor's own Modes list. A PnPMode from another
                // sensor is rejected.
                if (!(mode is PnPMode pnpMode) || !Modes.Contains(mode))
                {
                    // This is thrown before the lock is taken, so an invalid mode causes no device
                    // traffic.
                    throw new ArgumentException("Invalid mode.",nameof(mode));
                }

                // AsyncLock serialises mode changes, reads, config updates and device functions on
                // this sensor.
                using (await Lock.LockAsync())
                {
                    // Will unlock regardless of exceptions

                    CheckNotFinished();

                    // The old mode is disabled before the new one is enabled. Modes without an
                    // enable command are always on, so both steps skip them.
                    await ExitMode(currentMode);

                    // currentMode changes before the enable command is sent. If EnterMode or the
                    // mask update throws, the sensor still records the new mode as current.
                    currentMode = pnpMode;

                    await EnterMode(pnpMode);

                    // The enable mask must follow the mode, because each mode has its own
                    // readings.
                    await UpdateReadingEnableMask();
                }
            }

            /// <summary>
            /// Sends the mode's enable command with 0 in place of {0}, so a command text "X:ENAB
            /// {0}" becomes "X:ENAB 0". It neither takes the lock nor checks disposal. Both of its
            /// callers already hold the lock.
            /// </summary>
            private async Task ExitMode(PnPMode mode)
            {
                if (!mode.EnableCommand.HasValue)
                    return;

                var disableString = mode.EnableCommand.Value;

                // Send Disable command
                await stream.SendCommand(string.Format(disableString, "0"));
            }

            /// <summary>
            /// The counterpart of ExitMode: it sends the same command with 1 and relies on the
            /// caller holding the lock in the same way.
            /// </summary>
            private async Task EnterMode(PnPMode mode)
            {
                if (!mode.EnableCommand.HasValue)
                    return;

                var enableString = mode.EnableCommand.Value;

                await stream.SendCommand(string.Format(enableString, "1"));
            }


            /// <summary>
            /// Holds PnPMode objects typed as SensorMode. SetCurrentMode accepts only members of
            /// this list.
            /// </summary>
            public override IReadOnlyList<SensorMode> Modes { get; }

            #endregion

            /// <summary>
            /// Works under the lock. It triggers the mode if needed, polls the status byte until
            /// data is ready and reads the measurement condition. Then it extracts every reading of
            /// the mode in order, all with one timestamp and one sequence id. Results come back in
            /// the mode's reading order, so forward, reflected and match results come first.
            /// </summary>
            public override async Task<IReadOnlyList<ReadingResult>> ReadValues()
            {
                using (await Lock.LockAsync())
                {
                    CheckNotFinished();

                    // The mode is captured once so that the init command and the readings come
                    // from the same mode.
                    var mode = currentMode;

                    // Some modes need an explicit trigger before data becomes ready.
                    if (mode.InitCommand.HasValue)
                        await stream.SendCommand(mode.InitCommand.Value);

                    // The wait limit is the stream's current Timeout value, read once before
                    // polling begins.
                    var handler = new TimeoutHandler(stream.Timeout);

                    // Bit 0 of the status byte is polled every 30 ms until it is set, or the
                    // stream timeout elapses.
                    while ((await stream.ReadStatusByte() & 1) != 1)
                    {
                        // This check sits outside the try block, so a poll timeout does not send
                        // *CLS.
                        if (handler.HasTimedout)
                            throw new TimeoutException();
                        // The wait between polls. While no data is ready, the loop keeps querying
                        // the status byte until the handler times out.
                        await Task.Delay(30);
                    }

                    try
                    {
                        // The condition value is passed along but not used by the shown extraction
                        // code.
                        var available = await ReadAvailableMeasurements();

                        // DateTime.Now gives local time. Every result of this cycle shares this
                        // timestamp.
                        var timestamp = DateTime.Now;

                        // The capacity matches the mode's reading count, since one result is added
                        // per reading.
                        var results = new List<ReadingResult>(mode.PnPReadings.Count);

                        foreach (var pnpReading in mode.PnPReadings)
                        {
                            // Readings are extracted one at a time so that the shared per-cycle
                            // caches fill in order.
                            results.Add(await pnpReading.ExtractResult(this, available, timestamp, sequenceId));
                        }

                        // The id advances only after every reading has been extracted, so all
                        // caches in this cycle see the same id and the next call fetches fresh
                        // data.
                        sequenceId++;

                        return results;
                    }
                    catch (Exception)
                    {
                        // try and restore control
                        try
                        {
                            // *CLS clears the device status. A failure here is swallowed so that
                            // the original exception is the one rethrown. sequenceId is not
                            // advanced on this path, so the next call uses the same id. Any
                            // dataset or reading that cached data during the failed cycle then
                            // returns that data again.
                            await stream.SendCommand("*CLS");
                        }
                        catch
                        {
                            // ignored
                        }

                        // throw without an argument keeps the original stack trace.
                        throw;
                    }
                }
            }

            /// <summary>
            /// This measurement tells which measurements are processed and available for reading.
            /// </summary>
            private async Task<uint> ReadAvailableMeasurements()
            {
                // The condition register arrives as decimal text with a line ending, so it is
                // trimmed before parsing.
                return uint.Parse((await stream.Query("STAT:MEAS:COND?")).TrimEnd(), CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// Refreshes the global configs first and then those of the current mode, one query at
            /// a time. The first failure stops the loop and leaves the later configs with their old
            /// values. It takes no lock itself and is called from CreateSensor and from the
            /// OnUpdated of each PnP config.
            /// </summary>
            internal async Task ReadSensorConfig()
            {
                foreach (var config in _globalConfigsPnP.Concat(currentMode.Configs))
                {
                    await config.UpdateValueFromSensor();
                }
            }

            internal async Task UpdateReadingEnableMask()
            {
                // The enable mask is the OR of every reading's availability bits in the current
                // mode. For example, masks 0x1 and 0x4 give 5.
                var measAvailable = currentMode.PnPReadings.Aggregate(0u, (acc, reading) => acc | reading.MeasurementAvailableMask);

                // A mode with no readings aggregates to 0 and sends STAT:MEAS:ENAB 0. The mask is
                // written as invariant decimal text.
                await stream.SendCommand("STAT:MEAS:ENAB " + measAvailable.ToString(CultureInfo.InvariantCulture));
            }

            /// <summary>
            /// Wraps the unit text from the file in a UnitID and looks it up across all unit kinds.
            /// It is used for scalar config units and for measurement units.
            /// </summary>
            private static NumUnit FindUnitByID(string unitid)
            {
                return UnitKind.FindUnitForAnyUnitKind(new UnitID(unitid));
            }

            #region PnP File Reader

            /// <summary>
            /// Builds the runtime dataset from the parsed one. Field names are dictionary keys, so
            /// two fields with the same name in one dataset make ToDictionary throw.
            /// </summary>
            public BinaryDataset CreateBinaryDataset(Calrira.SensorLibrary.Sensors.PlugAndPlay.BinaryDataset dataset)
            {
                return new BinaryDataset(dataset.Query, dataset.MeasurementAvailableMask, dataset.Fields.ToDictionary(field => field.Name, CreateBinaryDatasetField));
            }

            /// <summary>
            /// The field type is matched by exact type-name text from the file. Any other type
            /// fails construction.
            /// </summary>
            public BinaryDatasetField CreateBinaryDatasetField(Calrira.SensorLibrary.Sensors.PlugAndPlay.BinaryDatasetField field)
            {
                switch (field.Type) {
                    case "System.Single":
                        return new BinaryDatasetFieldFloat(field.ValueOffset, field.StatusOffset);
                    case "System.UInt32":
                        return new BinaryDatasetFieldUInt32(field.ValueOffset, field.StatusOffset);
                    case "System.Single[]":
                        // Only the array case uses ElementCount, which sets how many consecutive
                        // 4-byte values are read.
                        return new BinaryDatasetFieldFloatArray(field.ValueOffset, field.StatusOffset, field.ElementCount);
                    default:
                        throw new Exception("Unknown field type.");
                }
            }

            /// <summary>
            /// Follows the same pattern as CreateBinaryDataset, but fields are located by their
            /// comma-separated position instead of a byte offset.
            /// </summary>
            public TextDataset CreateTextDataset(Calrira.SensorLibrary.Sensors.PlugAndPlay.TextDataset dataset)
            {
                return new TextDataset(dataset.Query, dataset.MeasurementAvailableMask, dataset.Fields.ToDictionary(field => field.Name, CreateTextDatasetField));
            }

            /// <summary>
            /// Accepts the same three type names as the binary version. The text fields yield
            /// double values parsed from text, not float values.
            /// </summary>
            public TextDatasetField CreateTextDatasetField(Calrira.SensorLibrary.Sensors.PlugAndPlay.TextDatasetField field)
            {
                switch (field.Type)
                {
                    case "System.Single":
                        return new TextDatasetFieldFloat(field.ValueIndex, field.StatusIndex);
                    case "System.UInt32":
                        return new TextDatasetFieldUInt32(field.ValueIndex, field.StatusIndex);
                    case "System.Single[]":
                        return new TextDatasetFieldFloatArray(field.ValueIndex, field.StatusIndex, field.ElementCount);
                    default:
                        throw new Exception("Unknown field type.");
                }
            }

            /// <summary>
            /// Builds the readings of one mode. Each measurement with a real unit becomes a
            /// reading. The first suitable forward, reflected and power-trace readings are noted as
            /// sources. Derived match and pulse readings are added where the file lacks them, and
            /// the list is then sorted.
            /// </summary>
            private static IReadOnlyList<PnPReading> CreatePnPReadings(Mode mode,FactoryMeasurementVisitor factoryMeasurementVisitor)
            {
                var readings = new List<PnPReading>();

                PnPReadingScalar pnpFwd=null, pnpRef=null;
                PnPReadingSequence pnpPwr=null;

                // Measurements are visited in file order. That order decides the final order of
                // the non-priority readings and which candidate becomes a source.
                foreach (var measurement in mode.Measurements)
                {
                    // Measurements whose unit is the none unit are not exposed as readings.
                    if(measurement.Unit!=UnitKind.NoneUnitKind.NoneUnit.ID.ID)
                    {
                        // Dispatches on the measurement kind and then on its source kind. A
                        // sequence measurement with a single-value source throws here.
                        var pnpReading = measurement.Visit(factoryMeasurementVisitor);

                        readings.Add(pnpReading);

                        if (pnpReading.Reading.ID == ReadingIDs.ForwardAveragePower)
                        {
                            // Only the first forward-power reading counts as a match source, and
                            // only if its unit is a power unit.
                            if (pnpFwd == null)
                            {
                                // The as cast keeps the candidate only as a scalar reading. The
                                // unit check below decides whether it stays.
                                pnpFwd = pnpReading as PnPReadingScalar;

                                // Resetting to null lets a later reading with the same ID be
                                // tried, so the source ends up being the first forward reading
                                // whose unit kind is power. For example, a forward reading in a
                                // percent unit followed by one in watts makes the second one the
                                // source.
                                if (pnpFwd.Reading.Unit.UnitKind != UnitKind.Power)
                                    pnpFwd = null;
                            }

                        }
                        else if (pnpReading.Reading.ID == ReadingIDs.ReflectedAveragePower)
                        {
                            // The same rule applies to the reflected source.
                            if (pnpRef == null)
                            {
                                pnpRef = pnpReading as PnPReadingScalar;

                                // The same reset applies here, so the first reflected reading with
                                // a power unit becomes the source.
                                if (pnpRef.Reading.Unit.UnitKind != UnitKind.Power)
                                    pnpRef = null;
                            }
                        }
                        else if (pnpReading.Reading.ID == ReadingIDs.PowerTimeSeries)
                        {
                            // The pulse source must be a power sequence over a time axis. Only the
                            // first one qualifies.
                            if (pnpPwr == null)
                            {
                                pnpPwr = pnpReading as PnPReadingSequence;

                                if (pnpPwr.Reading.Unit.UnitKind != UnitKind.Power ||
                                    pnpPwr.DoubleArrayReading.XUnit.UnitKind != UnitKind.Time)
                                {
                                    // A trace of power over frequency, for example, is dropped
                                    // here, and a later power-over-time trace can take its place.
                                    pnpPwr = null;
                                }
                            }
                        }
                    }
                }

                // A match is derived only when both sources exist and the file does not already
                // declare one.
                if (pnpFwd!=null && pnpRef!= null)
                {
                    // A match reading already in the file is kept as it is, and no derived match
                    // is added.
                    if (!readings.Any(reading => reading.Reading.ID == ReadingIDs.Match))
                    {
                        // The match refers to the same reading objects that sit in the list, so it
                        // reuses their per-cycle cached results.
                        readings.Add(new PnPReadingMatch(pnpFwd, pnpRef));
                    }
                }

                // Each derived pulse reading is added only if the file does not already provide
                // that id. All added readings share one analysis.
                if (pnpPwr!=null)
                {
                    // One analysis object is shared by all derived pulse readings of this mode, so
                    // the trace is analysed once per cycle however many of them are read.
                    var pulseAnalysis = new PnPPulseReadings.PulseAnalysisResult(pnpPwr);

                    // Each check scans the list as it stands, including the readings added just
                    // above.
                    if (!readings.Any(reading => reading.Reading.ID == ReadingIDs.DutyCycle))
                    {
                        readings.Add(new PnPPulseReadings.DutyCycleReading(pulseAnalysis));
                    }

                    if (!readings.Any(reading => reading.Reading.ID == ReadingIDs.PostRiseTransitionOvershoot))
                    {
                        readings.Add(new PnPPulseReadings.OvershootReading(pulseAnalysis));
                    }

                    if (!readings.Any(reading => reading.Reading.ID == ReadingIDs.PulseWidth))
                    {
                        readings.Add(new PnPPulseReadings.WidthReading(pulseAnalysis));
                    }

                    if (!readings.Any(reading => reading.Reading.ID == ReadingIDs.PulseRiseTime))
                    {
                        readings.Add(new PnPPulseReadings.RiseTimeReading(pulseAnalysis));
                    }

                    if (!readings.Any(reading => reading.Reading.ID == ReadingIDs.PulseFallTime))
                    {
                        readings.Add(new PnPPulseReadings.FallTimeReading(pulseAnalysis));
                    }

                    if (!readings.Any(reading => reading.Reading.ID == ReadingIDs.PulseOffTime))
                    {
                        readings.Add(new PnPPulseReadings.OffTimeReading(pulseAnalysis));
                    }

                    if (!readings.Any(reading => reading.Reading.ID == ReadingIDs.PulsePeriod))
                    {
                        readings.Add(new PnPPulseReadings.PeriodReading(pulseAnalysis));
                    }

                    if (!readings.Any(reading => reading.Reading.ID == ReadingIDs.PRF))
                    {
                        readings.Add(new PnPPulseReadings.RepRateReading(pulseAnalysis));
                    }
                }

                // Forward, reflected and match readings come first. OrderBy is stable, so the rest
                // keep file order.
                return readings.OrderBy(reading =>
                        reading.Reading.ID == ReadingIDs.ForwardAveragePower ? 0 :
                        reading.Reading.ID == ReadingIDs.ReflectedAveragePower ? 1 :
                        reading.Reading.ID == ReadingIDs.Match ? 2 : 3).ToList().AsReadOnly();
            }

            /// <summary>
            /// An input offset in decibels held only in memory. It starts at 0 because configValue
            /// defaults to 0m, and it reports itself as non-persistent.
            /// </summary>
            private sealed class OffsetConfig : RangedConfig
            {
                private readonly SensorPnP sensor;
                private decimal configValue;

                public OffsetConfig(SensorPnP sensor)
                {
                    this.sensor = sensor;
                }

                public override string Description => Resources.Configuration_InputOffset_Description;
                public override ConfigID ID => ConfigIDs.InputOffset;
                public override string Name => ConfigNames.InputOffset;
                public override bool InvalidatesDevice => false;

                public override bool IsPersistentConfig => false;

                /// <summary>
                /// The input offset is limited to ±300 dB, and fractions are allowed.
                /// </summary>
                public override decimal Min => -300m;
                public override decimal Max => 300m;
                public override bool AllowFraction => true;

                public override NumUnit Unit => UnitKind.DecibelKind.Decibels;

                /// <summary>
                /// Supplies the sensor's lock to the base class.
                /// </summary>
                protected override AsyncLock SensorLock => sensor.Lock;

                /// <summary>
                /// The base class reads and writes the value through this property, and configValue
                /// is its only storage.
                /// </summary>
                protected override decimal ValueInternal
                {
                    get => configValue;
                    set => configValue = value;
                }

                protected override Task OnUpdated()
                {
                    // intentionally blank
                    return Task.FromResult<int>(0);
                }

                /// <summary>
                /// ValueInternal is protected, so this internal getter is how SensorPnP reads the
                /// offset for OffsetSettingValue.
                /// </summary>
                internal decimal ConfigValueInternal => configValue;
            }

            /// <summary>
            /// A fixed list of six smoothing choices held only in memory.
            /// </summary>
            private sealed class SmoothingConfig : ChoiceConfig
            {
                public static readonly ChoiceID ID_0 = new ChoiceID("0");
                public static readonly ChoiceID ID_8 = new ChoiceID("8");
                public static readonly ChoiceID ID_16 = new ChoiceID("16");
                public static readonly ChoiceID ID_32 = new ChoiceID("32");
                public static readonly ChoiceID ID_64 = new ChoiceID("64");
                public static readonly ChoiceID ID_128 = new ChoiceID("128");

                private readonly SensorPnP sensor;

                public SmoothingConfig(SensorPnP sensor)
                {
                    // Choices is filled before ValueInternal is set, because the starting value is
                    // taken from it.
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

                    // Smoothing starts at the first choice, "0".
                    ValueInternal = Choices[0];
                }

                /// <summary>
                /// Supplies the sensor's lock to the base class, as OffsetConfig does.
                /// </summary>
                protected override AsyncLock SensorLock => sensor.Lock;
                public override ConfigID ID => ConfigIDs.Smoothing;

                public override string Name => ConfigNames.Smoothing;

                public override string Description => Resources.Configuration_Smoothing_Description;

                public override bool InvalidatesDevice => false;

                public override bool IsPersistentConfig => false;

                public override IReadOnlyList<Choice> Choices { get; }
                protected override Choice ValueInternal { get; set; }

                /// <summary>
                /// Like OffsetConfig, it completes at once without sending any device command.
                /// </summary>
                protected override Task OnUpdated()
                {
                    // Intentionally blank.
                    return Task.FromResult<int>(0);
                }
            }

            /// <summary>
            /// Extends SensorMode with the file's enable and init commands. It keeps the PnP
            /// readings and configs in their richer types for SensorPnP to use.
            /// </summary>
            private sealed class PnPMode : SensorMode
            {
                /// <summary>
                /// The base class receives the plain Reading of each PnP reading, projected in the
                /// same order, so both lists line up by index.
                /// </summary>
                public PnPMode(ModeID id, string name, Option<string> enableCommand, Option<string> initCommand, IReadOnlyList<PnPReading> pnpReadings, IReadOnlyList<IPnPConfig> configs, IReadOnlyList<IDeviceFunction> deviceFunctions) : base(id, name, pnpReadings.Select(pnpReading => pnpReading.Reading).ToList().AsReadOnly(), configs, deviceFunctions)
                {
                    EnableCommand = enableCommand;
                    InitCommand = initCommand;
                    Configs = configs;
                    PnPReadings = pnpReadings;
                }

                /// <summary>
                /// None marks a mode that is always on. ExitMode and EnterMode send nothing for it,
                /// and the constructor picks the first such mode as the start.
                /// </summary>
                public Option<string> EnableCommand { get; }
                /// <summary>
                /// When this is set, ReadValues sends the command before it waits for data.
                /// </summary>
                public Option<string> InitCommand { get; }

                public IReadOnlyList<IPnPConfig> Configs { get; }
                public IReadOnlyList<PnPReading> PnPReadings { get; }
            }

            /// <summary>
            /// Runs one device function from the file. It sends the function's command, waits for
            /// completion with a timeout widened to the declared execution time, and cycles the
            /// current mode after a zero calibration.
            /// </summary>
            private class PnPDeviceFunction : IDeviceFunction
            {
                private readonly SensorPnP sensor;
                private readonly DeviceFunction devFunc;

                public PnPDeviceFunction(SensorPnP sensor, DeviceFunction devFunc)
                {
                    this.sensor = sensor;
                    this.devFunc = devFunc;
                }

                /// <summary>
                /// A new ID is built from the file's function name on each access.
                /// </summary>
                public DeviceFunctionID ID => new DeviceFunctionID(devFunc.Name);
                public string Name => devFunc.Label;

                /// <summary>
                /// The whole run, including the long completion wait and any mode cycling, happens
                /// under the sensor lock. Reads and other functions therefore wait until it
                /// finishes.
                /// </summary>
                public async Task Run()
                {
                    using (await sensor.Lock.LockAsync())
                    {
                        sensor.CheckNotFinished();

                        // The command is sent before the wider timeout is applied. Only the
                        // completion query waits the longer time.
                        await sensor.stream.SendCommand(devFunc.Command);

                        // The timeout is saved so that the finally block can put it back whatever
                        // happens.
                        var originalTimeout = sensor.stream.Timeout;

                        try
                        {
                            // The timeout is widened to the function's declared execution time
                            // plus one second. For example, 5 s gives 6000 ms.
                            sensor.stream.Timeout = (devFunc.ExecutionTime * 1000) +  1000;

                            // *OPC? answers once all pending operations have finished. The reply
                            // text is discarded, and what matters is only whether it arrives
                            // within the widened timeout.
                            await sensor.stream.Query("*OPC?");
                        }
                        catch (Exception)
                        {
                            try
                            {
                                // As in ReadValues, a failed *CLS is ignored so that the original
                                // exception is rethrown.
                                await sensor.stream.SendCommand("*CLS");
                            }
                            catch
                            {
                                // ignored
                            }

                            throw;
                        }
                        finally
                        {
                            // The original timeout is restored even if the completion query fails.
                            sensor.stream.Timeout = originalTimeout;
                        }

                        // Main heads will not be re-zeroed unless the instrument exits
                        // and then re-enters a measurement mode that uses the main
                        // head (such as RF_POWER, CW_POWER, DUTY_CYCLE, etc...). 
                        
                        if (ID == DeviceFunctionIDs.ZeroCalibration)
                        {
                            // Both calls send nothing for a mode without an enable command, so a
                            // mode that is always on is not cycled. This step runs after the
                            // timeout has been restored and only when the completion query
                            // succeeded.
                            await sensor.ExitMode(sensor.currentMode);
                            await sensor.EnterMode(sensor.currentMode);
                        }
                    }
                }
            }

            /// <summary>
            /// Maps each configuration kind in the file to its config wrapper. Every wrapper holds
            /// the sensor for its stream and lock.
            /// </summary>
            private sealed class FactoryConfigVisitor : IConfigurationParameterVisitor<IPnPConfig>
            {
                private readonly SensorPnP sensor;
                public FactoryConfigVisitor(SensorPnP sensor)
                {
                    this.sensor = sensor;
                }

                public IPnPConfig VisitBooleanConfiguration(BooleanConfiguration config)
                {
                    return new PnPBooleanConfig(sensor, config);
                }

                public IPnPConfig VisitDiscreteConfiguration(DiscreteConfiguration config)
                {
                    return new PnPDiscreteConfig(sensor, config);
                }

                public IPnPConfig VisitScalarConfiguration(ScalarConfiguration config)
                {
                    return new PnPScalarConfig(sensor, config);
                }
            }

            /// <summary>
            /// Adds the refresh step that ReadSensorConfig calls on every global config and on
            /// every config of the current mode.
            /// </summary>
            private interface IPnPConfig : IEditableConfig
            {
                Task UpdateValueFromSensor();
            }

            /// <summary>
            /// A switch setting. It sends 1 or 0 through the file's command format and reads back
            /// through the file's query.
            /// </summary>
            private class PnPBooleanConfig : BooleanConfig, IPnPConfig
            {
                private readonly SensorPnP sensor;
                private readonly BooleanConfiguration config;

                public PnPBooleanConfig(SensorPnP sensor, BooleanConfiguration config)
                {
                    this.sensor = sensor;
                    this.config = config;
                    // The file's enabled flag is only the starting value. For global configs and
                    // those of the starting mode, ReadSensorConfig in CreateSensor replaces it
                    // with the device's state. Configs of other modes keep it until a later
                    // refresh.
                    BoolValue = config.Enabled;
                }

                protected override AsyncLock SensorLock => sensor.Lock;

                /// <summary>
                /// The ID comes from the file name and the display name from the file label. The
                /// description is empty for all three kinds of file-defined config.
                /// </summary>
                public override ConfigID ID => new ConfigID(config.Name);

                public override string Name => config.Label;

                public override string Description => "";

                public override bool InvalidatesDevice => false;

                public override bool IsPersistentConfig => false;

                protected override bool BoolValue { get; set; }

                /// <summary>
                /// Checks disposal, writes the new state and then refreshes every global config and
                /// every config of the current mode. A failure in the refresh surfaces from
                /// OnUpdated after the command has already been sent.
                /// </summary>
                protected override async Task OnUpdated()
                {
                    sensor.CheckNotFinished();

                    // True sends "1" and false sends "0", so a command "X {0}" with true becomes
                    // "X 1".
                    var stringValue = BoolValue ? "1" : "0";

                    // Config commands are format strings whose {0} receives the value.
                    await sensor.stream.SendCommand(string.Format(CultureInfo.InvariantCulture, config.Command, stringValue));

                    // All global and mode settings are re-read after a change, so the displayed
                    // values match the device afterwards.
                    await sensor.ReadSensorConfig();
                }

                public async Task UpdateValueFromSensor()
                {
                    // Only a reply of exactly "1" after trimming means enabled.
                    BoolValue = (await sensor.stream.Query(config.Query)).TrimEnd() == "1";
                }
            }

            /// <summary>
            /// A setting with a fixed list of allowed parameters. Choice IDs are the parameter
            /// names and labels are what the user sees. CommandValue is the text that is sent to
            /// the device and compared with its replies.
            /// </summary>
            private class PnPDiscreteConfig : ChoiceConfig, IPnPConfig
            {
                private readonly SensorPnP sensor;
                private readonly DiscreteConfiguration config;

                public PnPDiscreteConfig(SensorPnP sensor, DiscreteConfiguration config)
                {
                    this.sensor = sensor;
                    this.config = config;
                    // Choices follow the parameter order in the file, which is also the order in
                    // which UpdateValueFromSensor tries them.
                    Choices = config.AllowableParameters.Select(param => new Choice(new ChoiceID(param.Name), param.Label)).ToList().AsReadOnly();

                    // The selected parameter named in the file must be among the allowed ones, or
                    // construction throws.
                    ValueInternal = Choices.First(choice => choice.ID.ID == config.SelectedParameterName);
                }

                protected override AsyncLock SensorLock => sensor.Lock;

                public override ConfigID ID => new ConfigID(config.Name);

                public override string Name => config.Label;

                public override string Description => "";

                public override bool InvalidatesDevice => false;

                public override bool IsPersistentConfig => false;

                public override IReadOnlyList<Choice> Choices { get; }
                protected override Choice ValueInternal { get; set; }

                /// <summary>
                /// Maps the chosen parameter name back to its CommandValue and sends it. Then it
                /// refreshes every global config and every config of the current mode.
                /// </summary>
                protected override async Task OnUpdated()
                {
                    sensor.CheckNotFinished();

                    // The display choice is mapped back to the device's own command value before
                    // it is sent.
                    var stringValue = config.AllowableParameters.First(param => param.Name == Value.ID.ID).CommandValue;

                    await sensor.stream.SendCommand(string.Format(CultureInfo.InvariantCulture, config.Command, stringValue));

                    // The refresh reads back the device's answer. If the device settles on another
                    // parameter, the displayed choice follows it.
                    await sensor.ReadSensorConfig();
                }

                /// <summary>
                /// An exact text match wins. Otherwise the reply counts as a match only if the
                /// parameter has a tolerance and both strings parse as numbers within it. For
                /// example, command value "10" with tolerance 0.5 matches a reply of "10.3".
                /// </summary>
                bool ResultMatchesParam(DiscreteParameterValue param, string value)
                {
                    // An ordinal, case-sensitive comparison of the trimmed reply with the command
                    // value.
                    if (value == param.CommandValue)
                        return true;

                    // Without a tolerance, only the exact text match above counts.
                    if (!param.ResponseError.HasValue)
                        return false;

                    // NumberStyles.Any accepts forms such as exponent notation. With a tolerance
                    // set, a reply of "1.0E+1" therefore matches command value "10".
                    if (!decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var valDecimal))
                        return false;

                    if (!decimal.TryParse(param.CommandValue, NumberStyles.Any, CultureInfo.InvariantCulture, out var paramDecimal))
                        return false;

                    // The bound is inclusive. With tolerance 0.5, "10.5" matches "10" but "10.6"
                    // does not.
                    return Math.Abs(valDecimal - paramDecimal) <= param.ResponseError.Value;
                }

                /// <summary>
                /// Reads the device's reply and selects the matching choice. With overlapping
                /// tolerances the earlier parameter wins. For example, parameters "10" and "11"
                /// with tolerance 1 both accept "10.6", and "10" is chosen.
                /// </summary>
                public async Task UpdateValueFromSensor()
                {
                    var newValue = (await sensor.stream.Query(config.Query)).TrimEnd();

                    // The first parameter that matches is used. If none match, First throws and
                    // the read fails.
                    var param = config.AllowableParameters.First(p => ResultMatchesParam(p, newValue));
                    // Each parameter has a choice with its name, so this lookup finds one once a
                    // parameter has matched.
                    ValueInternal = Choices.First(choice => choice.ID.ID == param.Name);
                }
            }

            /// <summary>
            /// A numeric setting whose range, unit and scaling come from the file. The device works
            /// in device units, and the config holds display units related to them by
            /// ScalingFactor.
            /// </summary>
            private class PnPScalarConfig : RangedConfig, IPnPConfig
            {
                private readonly SensorPnP sensor;
                private readonly ScalarConfiguration config;

                public PnPScalarConfig(SensorPnP sensor, ScalarConfiguration config)
                {
                    this.sensor = sensor;
                    this.config = config;

                    // The file's value is the starting display value until a refresh reads the
                    // device.
                    ValueInternal = config.Value;
                }

                protected override AsyncLock SensorLock => sensor.Lock;

                public override ConfigID ID => new ConfigID(config.Name);

                public override string Name => config.Label;

                public override string Description => "";

                public override bool AllowFraction => true;

                public override decimal Min => config.Minimum;

                public override decimal Max => config.Maximum;

                /// <summary>
                /// The unit is looked up again on every access.
                /// </summary>
                public override NumUnit Unit => FindUnitByID(config.Unit);

                public override bool InvalidatesDevice => false;
                
                public override bool IsPersistentConfig => false;

                protected override decimal ValueInternal { get; set; }

                protected override async Task OnUpdated()
                {
                    sensor.CheckNotFinished();

                    // This is the inverse of the read scaling. A value of 5 with a factor of 1000
                    // is sent as 0.005.
                    var outputValue = ValueInternal / config.ScalingFactor;
                    // Decimal division by a ScalingFactor of 0 throws DivideByZeroException. The
                    // quotient is written as invariant text, so 0.005 goes out as "0.005".
                    var commandParam = outputValue.ToString(CultureInfo.InvariantCulture);

                    await sensor.stream.SendCommand(string.Format(CultureInfo.InvariantCulture, config.Command, commandParam));

                    await sensor.ReadSensorConfig();
                }

                /// <summary>
                /// decimal.Parse here uses the default number style, which rejects exponent
                /// notation, so a reply like "5E-3" throws FormatException. Values just outside the
                /// range are clamped, and values further out throw.
                /// </summary>
                public async Task UpdateValueFromSensor()
                {
                    // Device units are multiplied by ScalingFactor to get display units. With a
                    // factor of 1000, a reply of 0.005 becomes 5.
                    var inputValue = decimal.Parse((await sensor.stream.Query(config.Query)).TrimEnd(), CultureInfo.InvariantCulture) * config.ScalingFactor;

                    // 1% leeway
                    if (inputValue < Min && (Min>=0 ? inputValue >= Min * 0.99m : inputValue >= Min * 1.01m ))
                    {
                        // A value within 1% below Min is clamped. With Min 10, a reading of 9.95
                        // passes the 9.9 bound and becomes 10. With Min -10, -10.05 passes the
                        // -10.1 bound. With Min 0 the bound is 0 itself, so any negative reading
                        // throws.
                        ValueInternal = Min;
                    }
                    else if (inputValue > Max && (Max>=0 ? inputValue <= Max * 1.01m : inputValue <= Max * 0.99m))
                    {
                        // The same holds above Max. With Max 100, 100.5 is within the 101 bound
                        // and becomes 100. With Max -10 the bound is -9.9, so -9.95 becomes -10.
                        ValueInternal = Max;
                    }
                    else if (inputValue < Min || inputValue > Max)
                    {
                        // Beyond the leeway the read fails. With Min 10, a reading of 9.8 throws
                        // InvalidSensorDataException, and ReadSensorConfig stops at this config.
                        throw new InvalidSensorDataException();
                    }
                    else
                    {
                        ValueInternal = inputValue;
                    }
                }
            }

            /// <summary>
            /// A binary dataset: one block query whose bytes hold several fields at fixed offsets,
            /// cached per sequence id. Its mask is copied into each reading built on it and so
            /// feeds the enable mask.
            /// </summary>
            public class BinaryDataset
            {
                public BinaryDataset(string query, uint measurementAvailableMask, IReadOnlyDictionary<string, BinaryDatasetField> fields)
                {
                    Query = query;
                    MeasurementAvailableMask = measurementAvailableMask;
                    Fields = fields;
                }

                public string Query { get; }
                public uint MeasurementAvailableMask { get; }
                public IReadOnlyDictionary<string, BinaryDatasetField> Fields { get; }

                public async Task<T> ReadFieldValue<T>(SensorPnP sensor,BinaryDatasetFieldTyped<T> field, int sequenceId)
                {
                    // All fields of a dataset share one query per read cycle. The first field read
                    // with a new sequence id fetches the block, and later fields reuse it. The id
                    // starts at 0 and the null check also forces the first fetch.
                    if (lastSequenceId != sequenceId || lastBuffer == null)
                    {
                        // The whole block is fetched once, and every field read with the same id
                        // decodes from this buffer.
                        lastBuffer = await GetBinaryDatasetBuffer(sensor);
                        lastSequenceId = sequenceId;
                    }

                    return field.ExtractValue(lastBuffer);
                }

                private Task<byte[]> GetBinaryDatasetBuffer(SensorPnP sensor)
                {
                    return sensor.stream.QueryBlockData(Query);
                }

                /// <summary>
                /// Defaults to 0, which no ReadValues cycle uses because the sensor's id starts at
                /// 1.
                /// </summary>
                private int lastSequenceId;
                private byte[] lastBuffer;
            }

            /// <summary>
            /// Shared decoding helpers for binary fields. Offsets are byte positions in the block,
            /// and each value takes 4 bytes starting at its offset.
            /// </summary>
            public abstract class BinaryDatasetField
            {
                /// <summary>
                /// Values are big-endian. For example, bytes 3F 80 00 00 give 0x3F800000.
                /// </summary>
                protected static uint ReadUIntValue(byte[] data, int index)
                {
                    // A block shorter than index + 4 bytes throws IndexOutOfRangeException here.
                    return ((uint) data[index] << 24) |
                           ((uint) data[index + 1] << 16) |
                           ((uint) data[index + 2] << 8) |
                           data[index + 3];
                }

                protected static float ReadFloatValue(byte[] data, int index)
                {
                    // The same four big-endian bytes are read first as an integer and then viewed
                    // as a float.
                    var intValue = ReadUIntValue(data, index);

                    unsafe
                    {
                        // This reinterprets the 32 bits as an IEEE single rather than converting
                        // the number, so 0x3F800000 becomes 1.0f. It needs the project to allow
                        // unsafe code.
                        return *((float*) &intValue);
                    }
                }
            }

            /// <summary>
            /// Fields that can be decoded on their own. ReadFieldValue accepts only these.
            /// </summary>
            public abstract class BinaryDatasetFieldTyped<T> : BinaryDatasetField
            {
                public abstract T ExtractValue(byte[] data);
            }

            public sealed class BinaryDatasetFieldFloat : BinaryDatasetFieldTyped<float>
            {
                public BinaryDatasetFieldFloat(int valueOffset, int statusOffset)
                {
                    ValueOffset = valueOffset;
                    StatusOffset = statusOffset;
                }

                public int ValueOffset { get; }
                public int StatusOffset { get; }

                /// <summary>
                /// Decodes the single float at ValueOffset.
                /// </summary>
                public override float ExtractValue(byte[] data)
                {
                    return ReadFloatValue(data, ValueOffset);
                }
            }

            /// <summary>
            /// This type is not a BinaryDatasetFieldTyped, so it cannot be read through
            /// ReadFieldValue.
            /// </summary>
            public sealed class BinaryDatasetFieldUInt32 : BinaryDatasetField
            {
                public BinaryDatasetFieldUInt32(int valueOffset, int statusOffset)
                {
                    ValueOffset = valueOffset;
                    StatusOffset = statusOffset;
                }

                public int ValueOffset { get; }
                public int StatusOffset { get; }
            }

            public sealed class BinaryDatasetFieldFloatArray : BinaryDatasetFieldTyped<float[]>
            {
                public BinaryDatasetFieldFloatArray(int valueOffset, int statusOffset, int elementCount)
                {
                    ValueOffset = valueOffset;
                    StatusOffset = statusOffset;
                    ElementCount = elementCount;
                }

                public int ValueOffset { get; }
                public int StatusOffset { get; }
                public int ElementCount { get; }

                public override float[] ExtractValue(byte[] data)
                {
                    // With ElementCount 0 the result is an empty array and no bytes are read.
                    var array = new float[ElementCount];

                    for (int i = 0; i < array.Length; i++)
                    {
                        // Array elements are packed as 4-byte floats. With ValueOffset 8, element
                        // 2 starts at byte 16.
                        array[i] = ReadFloatValue(data, ValueOffset + (i * 4));
                    }

                    return array;
                }
            }

            /// <summary>
            /// The text counterpart of BinaryDataset: one query whose comma-separated reply holds
            /// several fields, cached per sequence id.
            /// </summary>
            public class TextDataset
            {
                public TextDataset(string query, uint measurementAvailableMask, IReadOnlyDictionary<string, TextDatasetField> fields)
                {
                    Query = query;
                    MeasurementAvailableMask = measurementAvailableMask;
                    Fields = fields;
                }

                public string Query { get; }
                public uint MeasurementAvailableMask { get; }
                public IReadOnlyDictionary<string, TextDatasetField> Fields { get; }

                public async Task<T> ReadFieldValue<T>(SensorPnP sensor, TextDatasetFieldTyped<T> field, int sequenceId)
                {
                    // Caching works as in BinaryDataset.ReadFieldValue, with one query per
                    // sequence id shared by all fields.
                    if (lastSequenceId != sequenceId || lastBuffer == null)
                    {
                        lastBuffer = await GetTextDatasetBuffer(sensor);
                        lastSequenceId = sequenceId;
                    }

                    return field.ExtractValue(lastBuffer);
                }

                private async Task<string[]> GetTextDatasetBuffer(SensorPnP sensor)
                {
                    var data = await sensor.stream.Query(Query);
                    // Trailing whitespace is removed before the split, so the last field parses.
                    // Field positions are zero-based indexes into this split.
                    return data.TrimEnd().Split(',');
                }

                private int lastSequenceId;
                private string[] lastBuffer;
            }

            /// <summary>
            /// Base type for text fields. It has no members.
            /// </summary>
            public abstract class TextDatasetField
            {
            }

            /// <summary>
            /// Text fields that can be decoded on their own. ReadFieldValue accepts only these.
            /// </summary>
            public abstract class TextDatasetFieldTyped<T> : TextDatasetField
            {
                public abstract T ExtractValue(string[] values);
            }

            public class TextDatasetFieldFloat : TextDatasetFieldTyped<double>
            {
                public TextDatasetFieldFloat(int valueIndex, int statusIndex)
                {
                    ValueIndex = valueIndex;
                    StatusIndex = statusIndex;
                }

                public int ValueIndex { get; }
                public int StatusIndex { get; }

                public override double ExtractValue(string[] values)
                {
                    // Parses the field at ValueIndex as a double with invariant culture. An index
                    // past the end throws IndexOutOfRangeException. The default float style allows
                    // a leading space after a comma.
                    return double.Parse(values[ValueIndex],CultureInfo.InvariantCulture);
                }
            }

            /// <summary>
            /// This type is not a TextDatasetFieldTyped, so it cannot be read through
            /// ReadFieldValue.
            /// </summary>
            public class TextDatasetFieldUInt32 : TextDatasetField
            {
                public TextDatasetFieldUInt32(int valueIndex, int statusIndex)
                {
                    ValueIndex = valueIndex;
                    StatusIndex = statusIndex;
                }

                public int ValueIndex { get; }
                public int StatusIndex { get; }
            }

            /// <summary>
            /// Consecutive text fields read as one double array.
            /// </summary>
            public class TextDatasetFieldFloatArray : TextDatasetFieldTyped<double[]>
            {
                public TextDatasetFieldFloatArray(int valueIndex, int statusIndex, int elementCount)
                {
                    ValueIndex = valueIndex;
                    StatusIndex = statusIndex;
                    ElementCount = elementCount;
                }

                public int ValueIndex { get; }
                public int StatusIndex { get; }
                public int ElementCount { get; }

                public override double[] ExtractValue(string[] values)
                {
                    var array = new double[ElementCount];

                    for (int i = 0; i < array.Length; i++)
                    {
                        // Array elements are consecutive comma-separated fields. With ValueIndex 3
                        // and ElementCount 4, fields 3 to 6 are read.
                        array[i] = double.Parse(values[ValueIndex + i], CultureInfo.InvariantCulture);
                    }

                    return array;
                }
            }

            /// <summary>
            /// A reading served by its own query that returns one value. It caches the trimmed
            /// reply per sequence id, as the datasets do.
            /// </summary>
            private class SingleReading
            {
                public SingleReading(string query, uint measurementAvailableMask)
                {
                    Query = query;
                    MeasurementAvailableMask = measurementAvailableMask;
                }

                public string Query { get; }
                public uint MeasurementAvailableMask { get; }

                protected async Task<string> ReadValueRaw(SensorPnP sensor, int sequenceId)
                {
                    // A single query is made per sequence id, even if several readings share this
                    // object.
                    if (lastSequenceId != sequenceId || lastBuffer == null)
                    {
                        lastBuffer = await GetSingleReadingBuffer(sensor);
                        lastSequenceId = sequenceId;
                    }

                    return lastBuffer;
                }

                private async Task<string> GetSingleReadingBuffer(SensorPnP sensor)
                {
                    // TrimEnd removes the line ending before the text is cached.
                    return (await sensor.stream.Query(Query)).TrimEnd();
                }

                private int lastSequenceId;

                private string lastBuffer;
            }

            private class SingleReadingFloat : SingleReading
            {
                public SingleReadingFloat(string query, uint measurementAvailableMask) : base(query, measurementAvailableMask)
                {
                }

                public async Task<double> ReadValue(SensorPnP sensor, int sequenceId)
                {
                    // double.Parse with invariant culture. Text that is not a number throws
                    // FormatException.
                    return double.Parse(await ReadValueRaw(sensor, sequenceId), CultureInfo.InvariantCulture);
                }
            }

            /// <summary>
            /// Turns each parsed measurement into a PnPReading by visiting first the measurement
            /// kind and then its source kind.
            /// </summary>
            private sealed class FactoryMeasurementVisitor : IMeasurementVisitor<PnPReading>
            {
                private readonly SensorPnP sensor;
                private readonly IReadOnlyDictionary<string, BinaryDataset> binaryDatasets;
                private readonly IReadOnlyDictionary<string, TextDataset> textDatasets;

                public FactoryMeasurementVisitor(SensorPnP sensor, IReadOnlyDictionary<string, BinaryDataset> binaryDatasets, IReadOnlyDictionary<string, TextDataset> textDatasets)
                {
                    this.sensor = sensor;
                    this.binaryDatasets = binaryDatasets;
                    this.textDatasets = textDatasets;
                }

                public PnPReading VisitScalarMeasurement(ScalarMeasurement measurement)
                {
                    // A nested visitor picks the concrete scalar reading from the source kind: a
                    // binary field, a text field or a single query.
                    return measurement.MeasurementSource.Visit(new ScalarMeasurementSourceVisitor(sensor, binaryDatasets, textDatasets, measurement));
                }
                public PnPReading VisitUniformSequenceMeasurement(UniformSequenceMeasurement measurement)
                {
                    return measurement.MeasurementSource.Visit(new UniformSequenceMeasurementSourceVisitor(sensor, binaryDatasets, textDatasets, measurement));
                }

                private sealed class ScalarMeasurementSourceVisitor : IMeasurementSourceVisitor<PnPReading>
                {
                    private readonly SensorPnP sensor;
                    private readonly IReadOnlyDictionary<string, BinaryDataset> binaryDatasets;
                    private readonly IReadOnlyDictionary<string, TextDataset> textDatasets;
                    private readonly ScalarMeasurement measurement;

                    public ScalarMeasurementSourceVisitor(SensorPnP sensor, IReadOnlyDictionary<string, BinaryDataset> binaryDatasets, IReadOnlyDictionary<string, TextDataset> textDatasets, ScalarMeasurement measurement)
                    {
                        this.sensor = sensor;
                        this.binaryDatasets = binaryDatasets;
                        this.textDatasets = textDatasets;
                        this.measurement = measurement;
                    }

                    public PnPReading VisitBinaryDatasetSource(BinaryDatasetSource source)
                    {
                        // An unknown dataset or field name throws KeyNotFoundException.
                        var dataset = binaryDatasets[source.DatasetName];
                        // The cast throws if the named field is not a single float.
                        return new PnPReadingScalarBinaryDataset(measurement, dataset, (BinaryDatasetFieldFloat)dataset.Fields[source.FieldName]);
                    }

                    public PnPReading VisitTextDatasetSource(TextDatasetSource source)
                    {
                        var dataset = textDatasets[source.DatasetName];
                        // The cast requires the named field to be a single float text field.
                        return new PnPReadingScalarTextDataset(measurement, dataset, (TextDatasetFieldFloat) dataset.Fields[source.FieldName]);
                    }

                    public PnPReading VisitSingleValueSource(SingleValueSource source)
                    {
                        // A new single-query object is made per measurement, so two measurements
                        // with the same query each send it separately.
                        return new PnPReadingScalarSingleValue(measurement, new SingleReadingFloat(source.Query, source.MeasurementAvailableMask));
                    }
                }

                private sealed class UniformSequenceMeasurementSourceVisitor : IMeasurementSourceVisitor<PnPReading>
                {
                    private readonly SensorPnP sensor;
                    private readonly IReadOnlyDictionary<string, BinaryDataset> binaryDatasets;
                    private readonly IReadOnlyDictionary<string, TextDataset> textDatasets;
                    private readonly UniformSequenceMeasurement measurement;

                    public UniformSequenceMeasurementSourceVisitor(SensorPnP sensor, IReadOnlyDictionary<string, BinaryDataset> binaryDatasets, IReadOnlyDictionary<string, TextDataset> textDatasets, UniformSequenceMeasurement measurement)
                    {
                        this.sensor = sensor;
                        this.binaryDatasets = binaryDatasets;
                        this.textDatasets = textDatasets;
                        this.measurement = measurement;
                    }

                    public PnPReading VisitBinaryDatasetSource(BinaryDatasetSource source)
                    {
                        var dataset = binaryDatasets[source.DatasetName];
                        // A uniform sequence needs float fields for its x start and x interval in
                        // the same dataset.
                        return new PnPReadingSequenceBinaryDataset(measurement, dataset, (BinaryDatasetFieldFloatArray) dataset.Fields[source.FieldName], (BinaryDatasetFieldFloat) dataset.Fields[measurement.XMinimumField], (BinaryDatasetFieldFloat) dataset.Fields[measurement.XIntervalField]);
                    }

                    public PnPReading VisitTextDatasetSource(TextDatasetSource source)
                    {
                        var dataset = textDatasets[source.DatasetName];
                        // As in the binary case, the value array, x start and x interval come from
                        // one text dataset and must have the matching field types.
                        return new PnPReadingSequenceTextDataset(measurement, dataset, (TextDatasetFieldFloatArray)dataset.Fields[source.FieldName], (TextDatasetFieldFloat)dataset.Fields[measurement.XMinimumField], (TextDatasetFieldFloat)dataset.Fields[measurement.XIntervalField]);
                    }

                    public PnPReading VisitSingleValueSource(SingleValueSource source)
                    {
                        // A sequence cannot come from a single-value query.
                        throw new Exception("Uniform Sequence Measurements must from from a dataset.");
                    }
                }
            }

            /// <summary>
            /// Base of every reading in a mode, whether file-defined or derived. The mask names the
            /// bits of the measurement condition that belong to this reading and feeds the enable
            /// mask.
            /// </summary>
            private abstract class PnPReading
            {
                public PnPReading(uint measurementAvailableMask)
                {
                    MeasurementAvailableMask = measurementAvailableMask;
                }

                public abstract Reading Reading { get; }
                public uint MeasurementAvailableMask { get; }

                /// <summary>
                /// This is true when any of this reading's bits is set in the measurement condition
                /// value.
                /// </summary>
                public bool IsAvailable(uint available)
                {
                    // With mask 0x6, a condition of 0x4 gives true and a condition of 0x1 gives
                    // false.
                    return (MeasurementAvailableMask & available) != 0;
                }

                public abstract Task<ReadingResult> ExtractResult(SensorPnP sensor, uint available, DateTime timestamp, int sequenceId);

                /// <summary>
                /// Only values above the maximum are replaced by NaN. There is no lower bound.
                /// </summary>
                protected double VerifyRange(double value, double max)
                {
                    // NaN compares false, so a NaN input passes through unchanged. With max 100,
                    // 120 becomes NaN and -5 stays -5.
                    if (value > max)
                        return double.NaN;
                    return value;
                }
            }

            /// <summary>
            /// Base of scalar readings. It caches one DoubleResult per sequence id so that other
            /// readings in the same cycle can reuse it.
            /// </summary>
            private abstract class PnPReadingScalar : PnPReading
            {
                private readonly Reading.DoubleReading reading;

                public PnPReadingScalar(Reading.DoubleReading reading, uint measurementAvailableMask) : base(measurementAvailableMask)
                {
                    this.reading = reading;
                }

                public sealed override Reading Reading => reading;

                public Reading.DoubleReading DoubleReading => reading;

                public sealed override async Task<ReadingResult> ExtractResult(SensorPnP sensor, uint available, DateTime timestamp, int sequenceId)
                {
                    // ExtractResult goes through the cache, so a later direct ExtractDoubleResult
                    // call in the same cycle returns this same result object.
                    return await ExtractDoubleResult(sensor, timestamp, sequenceId);
                }

                public async Task<ReadingResult.DoubleResult> ExtractDoubleResult(SensorPnP sensor, DateTime timestamp, int sequenceId)
                {
                    // Each reading caches its result per sequence id. The match reading can then
                    // reuse the forward and reflected results in the same cycle without querying
                    // again.
                    if (sequenceId != lastSequenceId || lastResult == null)
                    {
                        // If the uncached extraction throws, the previous result and id stay in
                        // place.
                        lastResult = await ExtractDoubleResultUncached(sensor, timestamp, sequenceId);
                        lastSequenceId = sequenceId;
                    }

                    return lastResult;
                }

                private int lastSequenceId;
                private ReadingResult.DoubleResult lastResult;

                public abstract Task<ReadingResult.DoubleResult> ExtractDoubleResultUncached(SensorPnP sensor, DateTime timestamp, int sequenceId);

            }

            /// <summary>
            /// Scalar readings taken from a file measurement. The reading's ID, label and unit, and
            /// the scaling factor and maximum, all come from the measurement, with the numbers
            /// converted from decimal to double.
            /// </summary>
            private abstract class PnPReadingScalarMeasurement : PnPReadingScalar
            {
                protected readonly double scalingFactor;
                protected readonly double max;

                public PnPReadingScalarMeasurement(ScalarMeasurement measurement, uint measurementAvailableMask) : base(new Reading.DoubleReading(new ReadingID(measurement.Name), measurement.Label, FindUnitByID(measurement.Unit)), measurementAvailableMask)
                {
                    scalingFactor = (double) measurement.ScalingFactor;
                    max = (double) measurement.Maximum;
                }
            }

            private sealed class PnPReadingScalarBinaryDataset : PnPReadingScalarMeasurement
            {
                private readonly BinaryDataset dataset;
                private readonly BinaryDatasetFieldFloat field;

                public PnPReadingScalarBinaryDataset(ScalarMeasurement measurement, BinaryDataset dataset, BinaryDatasetFieldFloat field) : base(measurement, dataset.MeasurementAvailableMask)
                {
                    this.dataset = dataset;
                    this.field = field;
                }

                public override async Task<ReadingResult.DoubleResult> ExtractDoubleResultUncached(SensorPnP sensor, DateTime timestamp, int sequenceId)
                {
                    // The field is read through the dataset cache, so sibling fields of the same
                    // dataset cost no extra query.
                    var rawValue = await dataset.ReadFieldValue(sensor, field, sequenceId);

                    // The raw value is converted to display units by the file's scaling factor
                    // before the range check.
                    var scaledValue = rawValue * scalingFactor;

                    scaledValue = VerifyRange(scaledValue, max );

                    // The file's maximum becomes the result's full scale. The status is Normal
                    // even when the value was replaced by NaN.
                    return new ReadingResult.DoubleResult(DoubleReading, scaledValue, max, timestamp, ReadingStatus.Normal);
                }
            }

            private sealed class PnPReadingScalarTextDataset : PnPReadingScalarMeasurement
            {
                private readonly TextDataset dataset;
                private readonly TextDatasetFieldFloat field;

                public PnPReadingScalarTextDataset(ScalarMeasurement measurement, TextDataset dataset, TextDatasetFieldFloat field) : base(measurement, dataset.MeasurementAvailableMask)
                {
                    this.dataset = dataset;
                    this.field = field;
                }

                public override async Task<ReadingResult.DoubleResult> ExtractDoubleResultUncached(SensorPnP sensor, DateTime timestamp, int sequenceId)
                {
                    var rawValue = await dataset.ReadFieldValue(sensor, field, sequenceId);

                    // The scaling and range check are the same as in the binary case. Here the raw
                    // value is already a double.
                    var scaledValue = rawValue * scalingFactor;

                    scaledValue = VerifyRange(scaledValue, max);

                    return new ReadingResult.DoubleResult(DoubleReading, scaledValue, max, timestamp, ReadingStatus.Normal);
                }
            }

            private sealed class PnPReadingScalarSingleValue : PnPReadingScalarMeasurement
            {
                private readonly SingleReadingFloat singleReading;

                public PnPReadingScalarSingleValue(ScalarMeasurement measurement, SingleReadingFloat singleReading) : base(measurement, singleReading.MeasurementAvailableMask)
                {
                    this.singleReading = singleReading;
                }

                public override async Task<ReadingResult.DoubleResult> ExtractDoubleResultUncached(SensorPnP sensor, DateTime timestamp, int sequenceId)
                {
                    // The single query runs at most once per sequence id.
                    var rawValue = await singleReading.ReadValue(sensor, sequenceId);

                    var scaledValue = rawValue * scalingFactor;

                    scaledValue = VerifyRange(scaledValue, max);

                    return new ReadingResult.DoubleResult(DoubleReading, scaledValue, max, timestamp, ReadingStatus.Normal);
                }
            }

            /// <summary>
            /// Base of trace readings built from a uniform sequence. The y unit comes from Unit and
            /// the x unit from UnitX. Results are cached per sequence id in the same way as scalar
            /// results.
            /// </summary>
            private abstract class PnPReadingSequence : PnPReading
            {
                protected readonly double scalingFactor;
                protected readonly double min;
                protected readonly double max;
                private readonly Reading.DoubleArrayReading reading;

                public PnPReadingSequence(UniformSequenceMeasurement measurement, uint measurementAvailableMask) : base(measurementAvailableMask)
                {
                    reading = new Reading.DoubleArrayReading(new ReadingID(measurement.Name), measurement.Label, FindUnitByID(measurement.Unit), FindUnitByID(measurement.UnitX));

                    scalingFactor = (double)measurement.ScalingFactor;
                    min = (double)measurement.Minimum;
                    max = (double)measurement.Maximum;
                }

                public sealed override Reading Reading => reading;

                public Reading.DoubleArrayReading DoubleArrayReading => reading;

                public sealed override async Task<ReadingResult> ExtractResult(SensorPnP sensor, uint available, DateTime timestamp, int sequenceId)
                {
                    // Goes through the cache, so the pulse analysis reuses this trace within the
                    // same cycle.
                    return await ExtractDoubleArrayResult(sensor, timestamp, sequenceId);
                }

                public async Task<ReadingResult.DoubleArrayResult> ExtractDoubleArrayResult(SensorPnP sensor, DateTime timestamp, int sequenceId)
                {
                    // Follows the same caching rule as PnPReadingScalar: a failed extraction
                    // leaves the previous result in place.
                    if (sequenceId != lastSequenceId || lastResult == null)
                    {
                        lastResult = await ExtractDoubleArrayResultUncached(sensor, timestamp, sequenceId);
                        lastSequenceId = sequenceId;
                    }

                    return lastResult;
                }

                public abstract Task<ReadingResult.DoubleArrayResult> ExtractDoubleArrayResultUncached(SensorPnP sensor, DateTime timestamp, int sequenceId);

                private int lastSequenceId;
                private ReadingResult.DoubleArrayResult lastResult;

            }

            private sealed class PnPReadingSequenceBinaryDataset: PnPReadingSequence
            {
                private readonly BinaryDataset dataset;
                private readonly BinaryDatasetFieldFloatArray field;
                private readonly BinaryDatasetFieldFloat startField;
                private readonly BinaryDatasetFieldFloat intervalField;

                public PnPReadingSequenceBinaryDataset(UniformSequenceMeasurement measurement, BinaryDataset dataset, BinaryDatasetFieldFloatArray field, BinaryDatasetFieldFloat startField, BinaryDatasetFieldFloat intervalField) : base(measurement, dataset.MeasurementAvailableMask)
                {
                    this.dataset = dataset;
                    this.field = field;
                    this.startField = startField;
                    this.intervalField = intervalField;
                }

                public async override Task<ReadingResult.DoubleArrayResult> ExtractDoubleArrayResultUncached(SensorPnP sensor, DateTime timestamp, int sequenceId)
                {
                    // The trace, start and interval all come from the same cached block, so the
                    // three reads cost one query.
                    var rawValues = await dataset.ReadFieldValue(sensor, field, sequenceId);

                    // Each raw sample is multiplied by the measurement scaling factor.
                    var scaledValues = rawValues.Select(point => point * scalingFactor).ToArray();

                    // The float x-axis fields are widened to double for the result.
                    var startValue = (double) await dataset.ReadFieldValue(sensor, startField, sequenceId);

                    var intervalValue = (double) await dataset.ReadFieldValue(sensor, intervalField, sequenceId);
                    
                    // The file maximum is the full scale. Start and interval describe the x axis,
                    // and the pulse readings map a sample index i to start + i × interval.
                    return new ReadingResult.DoubleArrayResult(DoubleArrayReading, scaledValues, max, startValue, intervalValue, timestamp, ReadingStatus.Normal);
                }
            }

            private sealed class PnPReadingSequenceTextDataset : PnPReadingSequence
            {
                private readonly TextDataset dataset;
                private readonly TextDatasetFieldFloatArray field;
                private readonly TextDatasetFieldFloat startField;
                private readonly TextDatasetFieldFloat intervalField;

                public PnPReadingSequenceTextDataset(UniformSequenceMeasurement measurement, TextDataset dataset, TextDatasetFieldFloatArray field, TextDatasetFieldFloat startField, TextDatasetFieldFloat intervalField) : base(measurement, dataset.MeasurementAvailableMask)
                {
                    this.dataset = dataset;
                    this.field = field;
                    this.startField = startField;
                    this.intervalField = intervalField;
                }

                public override async Task<ReadingResult.DoubleArrayResult> ExtractDoubleArrayResultUncached(SensorPnP sensor, DateTime timestamp, int sequenceId)
                {
                    var rawValues = await dataset.ReadFieldValue(sensor, field, sequenceId);

                    // Text values are already double, so scaling needs no widening.
                    var scaledValues = rawValues.Select(point => point * scalingFactor).ToArray();

                    var startValue = await dataset.ReadFieldValue(sensor, startField, sequenceId);

                    var intervalValue = await dataset.ReadFieldValue(sensor, intervalField, sequenceId);

                    return new ReadingResult.DoubleArrayResult(DoubleArrayReading, scaledValues, max, startValue, intervalValue, timestamp, ReadingStatus.Normal);
                }
            }

            /// <summary>
            /// A derived reflection-coefficient reading computed from the forward and reflected
            /// power readings of the same mode.
            /// </summary>
            private sealed class PnPReadingMatch : PnPReadingScalar
            {
                private readonly PnPReadingScalar forwardPowerReading;
                private readonly PnPReadingScalar reflectedPowerReading;

                /// <summary>
                /// The match is available when either source measurement is flagged available.
                /// </summary>
                public PnPReadingMatch(PnPReadingScalar forwardPowerReading, PnPReadingScalar reflectedPowerReading) : base(new Reading.DoubleReading(ReadingIDs.Match, ReadingNames.Match, UnitKind.Match.ReflectionCoefficient), forwardPowerReading.MeasurementAvailableMask | reflectedPowerReading.MeasurementAvailableMask)
                {
                    this.forwardPowerReading = forwardPowerReading;
                    this.reflectedPowerReading = reflectedPowerReading;
                }

                public override async Task<ReadingResult.DoubleResult> ExtractDoubleResultUncached(SensorPnP sensor, DateTime timestamp, int sequenceId)
                {
                    // These calls hit the cache when the forward and reflected readings were
                    // already extracted in this cycle. The ordering at the end of
                    // CreatePnPReadings puts them first.
                    var fwdResult = await forwardPowerReading.ExtractDoubleResult(sensor, timestamp, sequenceId);
                    // If either source has not been extracted in this cycle, its query runs now
                    // and fills its cache.
                    var refResult = await reflectedPowerReading.ExtractDoubleResult(sensor, timestamp, sequenceId);

                    // Both values are converted to watts before the coefficient is computed, so
                    // sources in different power units can be combined.
                    var fwdWatts = fwdResult.DoubleReading.Unit.ConvertTo(fwdResult.Value, UnitKind.Power.Watts);
                    var refWatts = refResult.DoubleReading.Unit.ConvertTo(refResult.Value, UnitKind.Power.Watts);

                    // A reflection coefficient has a full scale of 1.
                    return new ReadingResult.DoubleResult(DoubleReading, CommonOperations.CalculateMatchReflectionCoeff(fwdWatts, refWatts), 1d, timestamp, ReadingStatus.Normal);
                }
            }

            /// <summary>
            /// Derived pulse readings computed from one power-over-time trace.
            /// </summary>
            private static class PnPPulseReadings
            {
                /// <summary>
                /// Holds the trace reading and caches, for one sequence id, the pulse found in it
                /// together with the trace result itself.
                /// </summary>
                public sealed class PulseAnalysisResult
                {
                    public PulseAnalysisResult(PnPReadingSequence powerTimeSeriesReading)
                    {
                        PowerTimeSeriesReading = powerTimeSeriesReading;
                    }

                    public PnPReadingSequence PowerTimeSeriesReading { get; }

                    public async Task<Tuple<Pulse?, ReadingResult.DoubleArrayResult>> ReadPulse(SensorPnP sensor, DateTime timestamp, int sequenceId)
                    {
                        // One PulseAnalysisResult is shared by every derived pulse reading, so the
                        // trace is analysed once per read cycle. The id starts at 0 and ReadValues
                        // starts counting at 1, so the first call always analyses.
                        if (sequenceId != lastSequenceId)
                        {
                            // Goes through the trace's own cache, so no extra query runs if the
                            // trace was already read in this cycle.
                            var sequenceReading = await PowerTimeSeriesReading.ExtractDoubleArrayResult(sensor, timestamp, sequenceId);

                            var samples = sequenceReading.Value;

                            var sampleStatistics = new Statistics<double, NumericalDouble>(0);

                            // Every sample goes into the statistics from which the histogram is
                            // built.
                            samples.ForEach(sampleStatistics.AddSample);

                            // The histogram bin count sets how finely the high and low power
                            // states are resolved.
                            const int numOfBins = 512;

                            // The high and low states are read from the histogram of all samples.
                            var histogram = Histogram<double, NumericalDouble>.Create(sampleStatistics, numOfBins, samples);
                            var highState = histogram.FindHighState();
                            var lowState = histogram.FindLowState();

                            // The transition thresholds sit 10% of the low-to-high span inside
                            // each state, and the mid level sits halfway. For example, high 10 and
                            // low 0 give a margin of 1, a low threshold of 1, a high threshold of
                            // 9 and a mid level of 5.
                            var transitionMargin = (highState - lowState) / 10;

                            var lowTransitionElementMax = lowState + transitionMargin;
                            var highTransitionElementMin = highState - transitionMargin;

                            var halfMaxMin = lowState + ((highState - lowState) / 2);

                            // The rising edge goes from the low threshold to the high threshold.
                            // The falling edge uses the same thresholds in reverse, and both share
                            // the mid level.
                            var analyzerSingle = new PulseAnalyzerSingle<double, NumericalDouble, IEEPulseData<double, NumericalDouble>>(
                                new IEEPulseData<double, NumericalDouble>(
                                        samples,
                                        new PulseEdgeParam<double, NumericalDouble>(0, lowTransitionElementMax, highTransitionElementMin, halfMaxMin),
                                        new PulseEdgeParam<double, NumericalDouble>(0, highTransitionElementMin, lowTransitionElementMax, halfMaxMin),
                                        highState,
                                        lowState));

                            // Any analyser result other than Valid leaves the pulse null, and each
                            // pulse reading then reports NaN for this cycle.
                            lastPulse = Tuple.Create(((analyzerSingle.FindFirstPulse() as PulseResult.Valid)?.Pulse), sequenceReading);
                            lastSequenceId = sequenceId;
                        }

                        // Item1 is the pulse or null. Item2 is the trace result that the pulse
                        // readings use for x-axis scaling.
                        return lastPulse;
                    }

                    private int lastSequenceId;
                    private Tuple<Pulse?, ReadingResult.DoubleArrayResult> lastPulse;

                }

                /// <summary>
                /// Duty cycle in percent, taken from the shared pulse analysis.
                /// </summary>
                public sealed class DutyCycleReading : PnPReadingScalar
                {
                    private readonly PulseAnalysisResult pulseAnalysis;

                    public DutyCycleReading(PulseAnalysisResult pulseAnalysis) : base(new Reading.DoubleReading(ReadingIDs.DutyCycle, ReadingNames.DutyCycle, UnitKind.PercentKind.Percent), pulseAnalysis.PowerTimeSeriesReading.MeasurementAvailableMask)
                    {
                        this.pulseAnalysis = pulseAnalysis;
                    }

                    public override async Task<ReadingResult.DoubleResult> ExtractDoubleResultUncached(SensorPnP sensor, DateTime timestamp, int sequenceId)
                    {
                        var acquisition = await pulseAnalysis.ReadPulse(sensor, timestamp, sequenceId);

                        // The duty cycle is a fraction scaled to percent, with a full scale of
                        // 100.
                        return new ReadingResult.DoubleResult(DoubleReading, (acquisition.Item1?.DutyCycle*100d) ?? double.NaN, 100d, timestamp, ReadingStatus.Normal);
                    }
                }

                /// <summary>
                /// Overshoot after the rising edge in percent, taken from the shared pulse
                /// analysis.
                /// </summary>
                public sealed class OvershootReading : PnPReadingScalar
                {
                    private readonly PulseAnalysisResult pulseAnalysis;

                    public OvershootReading(PulseAnalysisResult pulseAnalysis) : base(new Reading.DoubleReading(ReadingIDs.PostRiseTransitionOvershoot, ReadingNames.PostRiseTransitionOvershoot, UnitKind.PercentKind.Percent), pulseAnalysis.PowerTimeSeriesReading.MeasurementAvailableMask)
                    {
                        this.pulseAnalysis = pulseAnalysis;
                    }

                    public override async Task<ReadingResult.DoubleResult> ExtractDoubleResultUncached(SensorPnP sensor, DateTime timestamp, int sequenceId)
                    {
                        var acquisition = await pulseAnalysis.ReadPulse(sensor, timestamp, sequenceId);

                        // Overshoot is likewise a fraction converted to percent.
                        return new ReadingResult.DoubleResult(DoubleReading, acquisition.Item1?.PostTransitionOvershoot*100d ?? double.NaN, 100d, timestamp, ReadingStatus.Normal);
                    }
                }

                /// <summary>
                /// Pulse width in the trace's x unit, taken from the shared pulse analysis.
                /// </summary>
                public sealed class WidthReading : PnPReadingScalar
                {
                    private readonly PulseAnalysisResult pulseAnalysis;

                    public WidthReading(PulseAnalysisResult pulseAnalysis) : base(new Reading.DoubleReading(ReadingIDs.PulseWidth, ReadingNames.PulseWidth, pulseAnalysis.PowerTimeSeriesReading.DoubleArrayReading.XUnit), pulseAnalysis.PowerTimeSeriesReading.MeasurementAvailableMask)
                    {
                        this.pulseAnalysis = pulseAnalysis;
                    }

                    public override async Task<ReadingResult.DoubleResult> ExtractDoubleResultUncached(SensorPnP sensor, DateTime timestamp, int sequenceId)
                    {
                        var acquisition = await pulseAnalysis.ReadPulse(sensor, timestamp, sequenceId);

                        // Width is nullable. A missing pulse makes the scaled value null, and the
                        // ?? below turns it into NaN.
                        var result=acquisition.Item1?.Width;
                        // Sample-index results are converted to x-axis units using the interval
                        // and start. The full scale is the x value at the end of the record.
                        var scaledResult = result * acquisition.Item2.XAxisInterval + acquisition.Item2.XAxisStart;
                        // The full scale is the x value just past the last sample. With interval
                        // 0.001, 1000 samples and start 0, it is 1.
                        return new ReadingResult.DoubleResult(DoubleReading, scaledResult ?? double.NaN, acquisition.Item2.XAxisInterval * acquisition.Item2.Value.Length + acquisition.Item2.XAxisStart, timestamp, ReadingStatus.Normal);
                    }
                }

                /// <summary>
                /// Rise time in the trace's x unit.
                /// </summary>
                public sealed class RiseTimeReading : PnPReadingScalar
                {
                    private readonly PulseAnalysisResult pulseAnalysis;

                    public RiseTimeReading(PulseAnalysisResult pulseAnalysis) : base(new Reading.DoubleReading(ReadingIDs.PulseRiseTime, ReadingNames.PulseRiseTime, pulseAnalysis.PowerTimeSeriesReading.DoubleArrayReading.XUnit), pulseAnalysis.PowerTimeSeriesReading.MeasurementAvailableMask)
                    {
                        this.pulseAnalysis = pulseAnalysis;
                    }

                    public override async Task<ReadingResult.DoubleResult> ExtractDoubleResultUncached(SensorPnP sensor, DateTime timestamp, int sequenceId)
                    {
                        var acquisition = await pulseAnalysis.ReadPulse(sensor, timestamp, sequenceId);

                        // Rise time uses the same conversion from sample units to x-axis units as
                        // the width, and the same NaN rule.
                        var result = acquisition.Item1?.RiseTime;
                        var scaledResult = result * acquisition.Item2.XAxisInterval + acquisition.Item2.XAxisStart;
                        return new ReadingResult.DoubleResult(DoubleReading, scaledResult ?? double.NaN, acquisition.Item2.XAxisInterval * acquisition.Item2.Value.Length + acquisition.Item2.XAxisStart, timestamp, ReadingStatus.Normal);
                    }
                }

                /// <summary>
                /// Fall time in the trace's x unit.
                /// </summary>
                public sealed class FallTimeReading : PnPReadingScalar
                {
                    private readonly PulseAnalysisResult pulseAnalysis;

                    public FallTimeReading(PulseAnalysisResult pulseAnalysis) : base(new Reading.DoubleReading(ReadingIDs.PulseFallTime, ReadingNames.PulseFallTime, pulseAnalysis.PowerTimeSeriesReading.DoubleArrayReading.XUnit), pulseAnalysis.PowerTimeSeriesReading.MeasurementAvailableMask)
                    {
                        this.pulseAnalysis = pulseAnalysis;
                    }

                    public override async Task<ReadingResult.DoubleResult> ExtractDoubleResultUncached(SensorPnP sensor, DateTime timestamp, int sequenceId)
                    {
                        var acquisition = await pulseAnalysis.ReadPulse(sensor, timestamp, sequenceId);

                        // The same conversion and NaN rule as the width apply to the fall time.
                        var result = acquisition.Item1?.FallTime;
                        var scaledResult = result * acquisition.Item2.XAxisInterval + acquisition.Item2.XAxisStart;
                        return new ReadingResult.DoubleResult(DoubleReading, scaledResult ?? double.NaN, acquisition.Item2.XAxisInterval * acquisition.Item2.Value.Length + acquisition.Item2.XAxisStart, timestamp, ReadingStatus.Normal);
                    }
                }

                /// <summary>
                /// Off time in the trace's x unit.
                /// </summary>
                public sealed class OffTimeReading : PnPReadingScalar
                {
                    private readonly PulseAnalysisResult pulseAnalysis;

                    public OffTimeReading(PulseAnalysisResult pulseAnalysis) : base(new Reading.DoubleReading(ReadingIDs.PulseOffTime, ReadingNames.PulseOffTime, pulseAnalysis.PowerTimeSeriesReading.DoubleArrayReading.XUnit), pulseAnalysis.PowerTimeSeriesReading.MeasurementAvailableMask)
                    {
                        this.pulseAnalysis = pulseAnalysis;
                    }

                    public override async Task<ReadingResult.DoubleResult> ExtractDoubleResultUncached(SensorPnP sensor, DateTime timestamp, int sequenceId)
                    {
                        var acquisition = await pulseAnalysis.ReadPulse(sensor, timestamp, sequenceId);

                        // The same conversion and NaN rule as the width apply to the off time.
                        var result = acquisition.Item1?.OffTime;
                        var scaledResult = result * acquisition.Item2.XAxisInterval + acquisition.Item2.XAxisStart;
                        return new ReadingResult.DoubleResult(DoubleReading, scaledResult ?? double.NaN, acquisition.Item2.XAxisInterval * acquisition.Item2.Value.Length + acquisition.Item2.XAxisStart, timestamp, ReadingStatus.Normal);
                    }
                }

                /// <summary>
                /// Pulse period in the trace's x unit.
                /// </summary>
                public sealed class PeriodReading : PnPReadingScalar
                {
                    private readonly PulseAnalysisResult pulseAnalysis;

                    public PeriodReading(PulseAnalysisResult pulseAnalysis) : base(new Reading.DoubleReading(ReadingIDs.PulsePeriod, ReadingNames.PulsePeriod, pulseAnalysis.PowerTimeSeriesReading.DoubleArrayReading.XUnit), pulseAnalysis.PowerTimeSeriesReading.MeasurementAvailableMask)
                    {
                        this.pulseAnalysis = pulseAnalysis;
                    }

                    public override async Task<ReadingResult.DoubleResult> ExtractDoubleResultUncached(SensorPnP sensor, DateTime timestamp, int sequenceId)
                    {
                        var acquisition = await pulseAnalysis.ReadPulse(sensor, timestamp, sequenceId);

                        // The same conversion and NaN rule as the width apply to the period.
                        var result = acquisition.Item1?.Period;
                        var scaledResult = result * acquisition.Item2.XAxisInterval + acquisition.Item2.XAxisStart;
                        return new ReadingResult.DoubleResult(DoubleReading, scaledResult ?? double.NaN, acquisition.Item2.XAxisInterval * acquisition.Item2.Value.Length + acquisition.Item2.XAxisStart, timestamp, ReadingStatus.Normal);
                    }
                }

                /// <summary>
                /// Repetition rate in hertz, taken from the shared pulse analysis and the trace's
                /// sample interval.
                /// </summary>
                public sealed class RepRateReading : PnPReadingScalar
                {
                    private readonly PulseAnalysisResult pulseAnalysis;

                    public RepRateReading(PulseAnalysisResult pulseAnalysis) : base(new Reading.DoubleReading(ReadingIDs.PRF, ReadingNames.PRF, UnitKind.Frequency.Hertz), pulseAnalysis.PowerTimeSeriesReading.MeasurementAvailableMask)
                    {
                        this.pulseAnalysis = pulseAnalysis;
                    }

                    public override async Task<ReadingResult.DoubleResult> ExtractDoubleResultUncached(SensorPnP sensor, DateTime timestamp, int sequenceId)
                    {
                        var acquisition = await pulseAnalysis.ReadPulse(sensor, timestamp, sequenceId);

                        // The sample interval is converted to seconds. A missing acquisition
                        // yields NaN.
                        var periodInSeconds = pulseAnalysis.PowerTimeSeriesReading.DoubleArrayReading.XUnit.ConvertTo(acquisition?.Item2.XAxisInterval ?? double.NaN, UnitKind.Time.Seconds);
                        
                        // The analyser value is divided by the interval in seconds, so 0.01 with
                        // an interval of 1 µs gives 10000 Hz. A missing pulse gives NaN.
                        var result = acquisition.Item1?.RepRate/periodInSeconds;
                        // With interval 0.001 and start 0 this gives 1 / 0.003, about 333.3, which
                        // becomes the full scale.
                        var sequenceLength = 1d / (acquisition.Item2.XAxisInterval * 3 + acquisition.Item2.XAxisStart);
                        return new ReadingResult.DoubleResult(DoubleReading, result ?? double.NaN, sequenceLength, timestamp, ReadingStatus.Normal);
                    }
                }
            }

            #endregion
        }
    }
}
