/*
 * Tests of the PnP sensor factory against an in-memory SCPI instrument that serves an XML PnP file
 * in two blocks and answers queries from a table, where a command "X v" changes what "X?" returns.
 * Each test sets up answers for every query the file names, creates a sensor, and checks its
 * modes, readings and configs. It then checks the values read back: big-endian binary blocks for
 * revision 1, and comma-separated text datasets and single-value queries for revision 2. The
 * instrument records every write in order, so the tests can assert which commands went out and in
 * what order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Calrira.SensorLibrary;
using Calrira.SensorLibrary.Config;
using Calrira.SensorLibrary.Sensors;
using Xunit;

namespace BrilaNo.Tests.SensorLibrary
{
    /// <summary>
    /// A PnP instrument's file, fetched over SCPI by the PnP sensor factory and turned into modes,
    /// readings and configs, for each revision of the file.
    /// </summary>
    public class PnPFileTests
    {
        /// <summary>
        /// Revision 1 file: the Average mode's Power dataset is 12 bytes, with a UInt32 time at
        /// offset 0 and floats Fwd at 4 and Ref at 8. Floats builds blocks in this layout; the
        /// ScalingFactor of 1000 and the Low range's ResponseValue 2.52 are what the first test
        /// checks against.
        /// </summary>
        private const string V1File = @"<BInstrument>
  <PnPXMLRevision>1.0</PnPXMLRevision>
  <CalibrationStatusQuery>CAL:STAT?</CalibrationStatusQuery>
  <CalibrationStatusMask>1</CalibrationStatusMask>
  <CalibrationStatusOkValue>1</CalibrationStatusOkValue>
  <Timestamp Resolution='1e-6' IsRelative='true'/>
  <ConfigurationParameters>
    <ScalarConfiguration Name='Sensor.TriggerLevel'>
      <Query>TRIG:LEV?</Query><Command>TRIG:LEV {0}</Command><ExecutionTime>00:00:01</ExecutionTime>
      <Unit>Unit.Watts</Unit><Value>0.5</Value><Range><Minimum>0</Minimum><Maximum>10</Maximum></Range>
      <ScalingFactor>1000</ScalingFactor>
    </ScalarConfiguration>
    <BooleanConfiguration Name='Sensor.AverageEnable'>
      <Query>AVER:STAT?</Query><Command>AVER:STAT {0}</Command><ExecutionTime>00:00:00</ExecutionTime><Enabled>false</Enabled>
    </BooleanConfiguration>
    <BooleanConfiguration Name='Sensor.ReadOnly'><Query>RO?</Query><ExecutionTime>00:00:00</ExecutionTime><Enabled>true</Enabled></BooleanConfiguration>
    <DiscreteConfiguration Name='Sensor.Range'>
      <Query>RANG?</Query><Command>RANG {0}</Command><ExecutionTime>00:00:00</ExecutionTime>
      <Selected><DiscreteParameterValue Name='Range.High'><Label>High</Label><CommandValue>25</CommandValue></DiscreteParameterValue></Selected>
      <Allowable>
        <DiscreteParameterValue Name='Range.Low'><Label>Low</Label><CommandValue>2.5</CommandValue><ResponseValue>2.52</ResponseValue></DiscreteParameterValue>
        <DiscreteParameterValue Name='Range.High'><Label>High</Label><CommandValue>25</CommandValue></DiscreteParameterValue>
      </Allowable>
    </DiscreteConfiguration>
  </ConfigurationParameters>
  <Functions><Function Name='Sensor.Zero'><Label>Zero</Label><ExecutionTime>00:00:05</ExecutionTime><Command>CAL:ZERO</Command></Function></Functions>
  <Modes>
    <Mode Name='Mode.Average'>
      <Functions/><ConfigurationParameters/>
      <Measurements>
        <ScalarMeasurement Name='Measurement.ReflectedAveragePower'><Unit>Unit.Milliwatts</Unit><Range><Minimum>0</Minimum><Maximum>10000</Maximum></Range>
          <ExecutionTime>00:00:00</ExecutionTime><DatasetName>Power</DatasetName><FieldName>Ref</FieldName></ScalarMeasurement>
        <ScalarMeasurement Name='Measurement.ForwardAveragePower'><Unit>Unit.Watts</Unit><Range><Minimum>0</Minimum><Maximum>100</Maximum></Range>
          <ExecutionTime>00:00:00</ExecutionTime><DatasetName>Power</DatasetName><FieldName>Fwd</FieldName></ScalarMeasurement>
      </Measurements>
      <Datasets>
        <Dataset Name='Power'><Query>FETC:POW?</Query><Length>12</Length><MeasurementAvailableMask>1</MeasurementAvailableMask><Timestamp Field='Time'/>
          <Fields>
            <DatasetField Name='Time'><Type>System.UInt32</Type><ValueOffset>0</ValueOffset><StatusOffset>0</StatusOffset></DatasetField>
            <DatasetField Name='Fwd'><Type>System.Single</Type><ValueOffset>4</ValueOffset><StatusOffset>0</StatusOffset></DatasetField>
            <DatasetField Name='Ref'><Type>System.Single</Type><ValueOffset>8</ValueOffset><StatusOffset>0</StatusOffset></DatasetField>
          </Fields>
        </Dataset>
      </Datasets>
    </Mode>
    <Mode Name='Mode.PeakHold'>
      <EnableCommand>PEAK {0}</EnableCommand>
      <Functions/><ConfigurationParameters/>
      <Measurements>
        <ScalarMeasurement Name='Measurement.PeakEnvelopePower'><Unit>Unit.Watts</Unit><Range><Minimum>0</Minimum><Maximum>100</Maximum></Range>
          <ExecutionTime>00:00:00</ExecutionTime><DatasetName>Peak</DatasetName><FieldName>Pep</FieldName></ScalarMeasurement>
      </Measurements>
      <Datasets>
        <Dataset Name='Peak'><Query>FETC:PEAK?</Query><Length>8</Length><MeasurementAvailableMask>2</MeasurementAvailableMask><Timestamp Field='Time'/>
          <Fields><DatasetField Name='Pep'><Type>System.Single</Type><ValueOffset>4</ValueOffset><StatusOffset>0</StatusOffset></DatasetField></Fields>
        </Dataset>
      </Datasets>
    </Mode>
  </Modes>
</BInstrument>";

        // Leaves out the calibration status, which revision 2 makes optional.
        private const string V2File = @"<BInstrument>
  <PnPXMLRevision>2.1</PnPXMLRevision>
  <Timestamp Resolution='0.001' IsRelative='false'/>
  <ConfigurationParameters>
    <DiscreteConfiguration Name='Sensor.Filter'>
      <Label>Video Filter</Label><Query>FILT?</Query><Command>FILT {0}</Command><ExecutionTime>00:00:00</ExecutionTime>
      <Selected Name='Filter.Slow'/>
      <Allowable>
        <DiscreteParameterValue Name='Filter.Slow'><Label>Slow</Label><CommandValue>SLOW</CommandValue></DiscreteParameterValue>
        <DiscreteParameterValue Name='Filter.Fast'><Label>Fast</Label><CommandValue>FAST</CommandValue></DiscreteParameterValue>
      </Allowable>
    </DiscreteConfiguration>
  </ConfigurationParameters>
  <Functions/>
  <Modes>
    <Mode Name='Mode.CW'>
      <Label>CW</Label><Functions/>
      <ConfigurationParameters>
        <ScalarConfiguration Name='Sensor.Offset'>
          <Label>Offset</Label><Query>OFFS?</Query><Command>OFFS {0}</Command><ExecutionTime>00:00:00</ExecutionTime>
          <Unit>Unit.Decibel</Unit><Value>0</Value><Range><Minimum>-20</Minimum><Maximum>20</Maximum></Range>
        </ScalarConfiguration>
      </ConfigurationParameters>
      <Measurements>
        <ScalarMeasurement Name='Measurement.ForwardAveragePower'><Label>Forward</Label><Unit>Unit.Watts</Unit>
          <Range><Minimum>0</Minimum><Maximum>50</Maximum></Range><ExecutionTime>00:00:00</ExecutionTime>
          <TextDatasetSource><TextDatasetName>Live</TextDatasetName><FieldName>Fwd</FieldName></TextDatasetSource></ScalarMeasurement>
        <UniformSequenceMeasurement Name='Measurement.Envelope'><Label>Envelope</Label><Unit>Unit.Watts</Unit>
          <Range><Minimum>0</Minimum><Maximum>50</Maximum></Range><ExecutionTime>00:00:00</ExecutionTime><ScalingFactor>2</ScalingFactor>
          <TextDatasetSource><TextDatasetName>Live</TextDatasetName><FieldName>Trace</FieldName></TextDatasetSource>
          <UnitX>Unit.Microseconds</UnitX><XMinimum Field='XStart'/><XMaximum Field='XStart'/><XInterval Field='XStep'/></UniformSequenceMeasurement>
        <ScalarMeasurement Name='Measurement.Status'><Label>Status</Label><Unit>Unit.None</Unit>
          <Range><Minimum>0</Minimum><Maximum>255</Maximum></Range><ExecutionTime>00:00:00</ExecutionTime>
          <SingleValueSource><MeasurementAvailableMask>8</MeasurementAvailableMask><Query>STAT?</Query><Type>System.Single</Type><StatusMask>0</StatusMask></SingleValueSource></ScalarMeasurement>
      </Measurements>
    </Mode>
    <Mode Name='Mode.Burst'>
      <Label>Burst</Label><EnableCommand>BURS {0}</EnableCommand><InitCommand>INIT</InitCommand><Functions/><ConfigurationParameters/>
      <Measurements>
        <ScalarMeasurement Name='Measurement.BurstAveragePower'><Label>Burst</Label><Unit>Unit.Watts</Unit>
          <Range><Minimum>0</Minimum><Maximum>50</Maximum></Range><ExecutionTime>00:00:00</ExecutionTime><ScalingFactor>0.001</ScalingFactor>
          <SingleValueSource><MeasurementAvailableMask>4</MeasurementAvailableMask><Query>MEAS:BURS?</Query><Type>System.Single</Type><StatusMask>0</StatusMask></SingleValueSource></ScalarMeasurement>
      </Measurements>
    </Mode>
  </Modes>
  <TextDatasets>
    <TextDataset Name='Live'><Query>FETC:LIVE?</Query><Length>7</Length><MeasurementAvailableMask>1</MeasurementAvailableMask><Timestamp Field='Fwd'/>
      <Fields>
        <TextDatasetField Name='Fwd'><Type>System.Single</Type><ValueIndex>0</ValueIndex><StatusIndex>0</StatusIndex></TextDatasetField>
        <TextDatasetField Name='Trace'><Type>System.Single[]</Type><ElementCount>4</ElementCount><ValueIndex>1</ValueIndex><StatusIndex>0</StatusIndex></TextDatasetField>
        <TextDatasetField Name='XStart'><Type>System.Single</Type><ValueIndex>5</ValueIndex><StatusIndex>0</StatusIndex></TextDatasetField>
        <TextDatasetField Name='XStep'><Type>System.Single</Type><ValueIndex>6</ValueIndex><StatusIndex>0</StatusIndex></TextDatasetField>
      </Fields>
    </TextDataset>
  </TextDatasets>
</BInstrument>";

        [Fact]
        public async Task Revision1FileGivesModesReadingsAndConfigsReadFromTheInstrument()
        {
            // Every query the sensor sends needs an entry here, because Write looks answers up
            // with the dictionary indexer, which throws KeyNotFoundException for an unknown key. A
            // condition of "1" sets the bit matching the Power dataset's MeasurementAvailableMask
            // of 1.
            var instrument = new Instrument(V1File)
            {
                ["TRIG:LEV?"] = "0.005",
                ["AVER:STAT?"] = "1",
                ["RANG?"] = "2.6",
                ["STAT:MEAS:COND?"] = "1",
            };
            // Binary answers are checked before the text table: time 0, Fwd 4 W, Ref 40 mW, 12
            // bytes in all to match Length 12.
            instrument.Blocks["FETC:POW?"] = Floats(0, 4f, 40f);

            var sensor = (await new SensorPnPFactory().CreateSensor(instrument)).Value;

            // Modes keep file order, and the first becomes the current mode; with no Label in
            // revision 1, the name "Average" is expected from the ID "Mode.Average".
            Assert.Equal(new[] { "Mode.Average", "Mode.PeakHold" }, sensor.Modes.Select(mode => mode.ID.ID));
            Assert.Equal("Average", sensor.Modes[0].Name);
            Assert.Same(sensor.Modes[0], sensor.CurrentMode);
            Assert.Equal("Zero", sensor.GlobalDeviceFunctions.Single().Name);
            // The expected family comes from the model field "7300-A" of the *IDN? reply.
            Assert.Equal("7300", sensor.ModelFamily.Name);

            // Forward and reflected come first and bring a derived match reading.
            Assert.Equal(new[] { "Measurement.ForwardAveragePower", "Measurement.ReflectedAveragePower", "Measurement.Match" },
                sensor.CurrentMode.Readings.Select(reading => reading.ID.ID));

            // The read-only parameter is left out; the others hold what the instrument answered:
            // 0.005 W scaled by 1000, "1" for enabled, and 2.6 within the tolerance of 2.5.
            var configs = sensor.GlobalConfigsPnP;
            // Names are expected as spaced words of the ID suffix, e.g. "Sensor.TriggerLevel"
            // becomes "Trigger Level"; "Sensor.ReadOnly" has no Command.
            Assert.Equal(new[] { "Trigger Level", "Average Enable", "Range" }, configs.Select(config => config.Name));
            Assert.Equal(5m, decimal.Parse(configs[0].SerializeValue(configs[0].Unit), CultureInfo.InvariantCulture));
            // The answer "1" is expected to serialize as the enabled value's ID, not as the raw
            // text.
            Assert.Equal("Configuration.Enabled", configs[1].SerializeValue(configs[1].Unit));
            // A discrete value serializes as the chosen parameter's Name, not its Label.
            Assert.Equal("Range.Low", configs[2].SerializeValue(configs[2].Unit));
            // Queries and the PNP file-transfer commands are filtered out; the "1" in
            // STAT:MEAS:ENAB is the Power dataset's mask. The filtered list shows that creation
            // reads the settings but sends no setting commands.
            Assert.Equal(new[] { "*CLS", "*RST", "STAT:MEAS:ENAB 1" }, instrument.Commands.Where(cmd => !cmd.EndsWith("?") && !cmd.StartsWith("PNP")));

            // Writing a config sends the device's own value through the command format.
            await configs[0].DeserializeValue("7", UnitKind.Power.Watts);
            // 7 W divided by the ScalingFactor 1000 gives 0.007, which fills {0}; since
            // "TRIG:LEV?" is in the table, Write also stores "0.007" as its new answer.
            Assert.Contains("TRIG:LEV 0.007", instrument.Commands);

            // Results come in the order of CurrentMode.Readings: forward, reflected, match.
            var results = (await sensor.ReadValues()).Cast<ReadingResult.DoubleResult>().ToList();
            Assert.Equal(4, results[0].Value, 6);
            // Ref is in milliwatts, so the raw 40 comes through unchanged.
            Assert.Equal(40, results[1].Value, 6);
            // The expected 0.1 fits the square root of reflected over forward power: √(0.04 W / 4
            // W) = 0.1.
            Assert.Equal(0.1, results[2].Value, 6);
        }

        [Fact]
        public async Task Revision2FileGivesModesReadingsAndConfigsAndSwitchesModes()
        {
            // Condition 5 sets bits 1 and 4, covering the Live dataset's mask of 1 and the burst
            // mask of 4. The seven Live values map by ValueIndex: Fwd 12.5 at 0, Trace 1–4 at
            // indices 1–4, XStart 0.5 at 5, XStep 0.25 at 6.
            var instrument = new Instrument(V2File)
            {
                ["FILT?"] = "FAST",
                ["OFFS?"] = "1.5",
                ["STAT:MEAS:COND?"] = "5",
                ["FETC:LIVE?"] = "12.5,1,2,3,4,0.5,0.25",
                ["MEAS:BURS?"] = "7000",
            };

            var sensor = (await new SensorPnPFactory().CreateSensor(instrument)).Value;

            // Revision 2 modes carry a Label, which is used as the name.
            Assert.Equal(new[] { "CW", "Burst" }, sensor.Modes.Select(mode => mode.Name));
            // A measurement without a unit gives no reading.
            Assert.Equal(new[] { "Measurement.ForwardAveragePower", "Measurement.Envelope" }, sensor.CurrentMode.Readings.Select(reading => reading.ID.ID));
            // The file's Selected is Filter.Slow, but the instrument answers FAST, and the value
            // read from the instrument is the one expected.
            Assert.Equal("Filter.Fast", sensor.GlobalConfigsPnP.Single().SerializeValue(null));
            // Sensor.Offset is declared inside Mode.CW, so it shows up among the mode's configs,
            // not the global ones.
            var offset = sensor.CurrentMode.Configs.Single();
            Assert.Equal("Offset", offset.Name);
            // With no ScalingFactor, the answer 1.5 passes through as is.
            Assert.Equal("1.5", offset.SerializeValue(offset.Unit));

            var filter = (ChoiceConfig)sensor.GlobalConfigsPnP.Single();
            // Choosing "Slow" should send its CommandValue SLOW through the FILT {0} format; the
            // table then answers SLOW to later FILT? queries.
            await filter.SetValue(filter.Choices.First(choice => choice.Name == "Slow"));
            Assert.Contains("FILT SLOW", instrument.Commands);
            Assert.Equal("Filter.Slow", filter.SerializeValue(null));

            var results = await sensor.ReadValues();
            // Fwd has no ScalingFactor, so 12.5 comes through unchanged.
            Assert.Equal(12.5, ((ReadingResult.DoubleResult)results[0]).Value);
            var envelope = (ReadingResult.DoubleArrayResult)results[1];
            // Trace values 1–4 times the Envelope's ScalingFactor 2 give 2, 4, 6, 8.
            Assert.Equal(new[] { 2d, 4, 6, 8 }, envelope.Value);
            // The x axis start and interval come from the XStart and XStep fields, unscaled.
            Assert.Equal(0.5, envelope.XAxisStart);
            Assert.Equal(0.25, envelope.XAxisInterval);

            // Clearing the log leaves only the mode switch and the next read in Commands.
            instrument.Commands.Clear();
            await sensor.SetCurrentMode(sensor.Modes[1]);
            var burst = (ReadingResult.DoubleResult)(await sensor.ReadValues()).Single();
            // Switching to Burst should send its EnableCommand with 1, set the enable mask to 4,
            // and send the InitCommand; reading then polls the condition register before querying
            // the single-value source.
            Assert.Equal(new[] { "BURS 1", "STAT:MEAS:ENAB 4", "INIT", "STAT:MEAS:COND?", "MEAS:BURS?" }, instrument.Commands);
            // 7000 times the ScalingFactor 0.001 gives 7.
            Assert.Equal(7, burst.Value, 6);
        }

        /// <summary>
        /// Builds a binary dataset: the UInt32 time, then each float, four bytes apiece, each
        /// reversed from BitConverter's machine order, which gives big-endian on a little-endian
        /// host. Floats(0, 4f, 40f) yields 12 bytes.
        /// </summary>
        private static byte[] Floats(uint time, params float[] values)
        {
            var bytes = new List<byte>(BitConverter.GetBytes(time).Reverse());
            foreach (var value in values)
                bytes.AddRange(BitConverter.GetBytes(value).Reverse());
            return bytes.ToArray();
        }

        /// <summary>
        /// An SCPI instrument that serves its PnP file in blocks and answers queries from a table;
        /// a command "X v" changes what the query "X?" answers, as a setting would.
        /// </summary>
        internal sealed class Instrument : SensorStream.SCPISensorStream
        {
            /// <summary>
            /// Query text (with the '?') mapped to the reply text, without the newline.
            /// </summary>
            private readonly Dictionary<string, string> answers = new Dictionary<string, string>();
            private readonly List<byte[]> fileBlocks;
            /// <summary>
            /// Replies waiting for Read, one entry per query answered.
            /// </summary>
            private readonly Queue<byte[]> output = new Queue<byte[]>();
            /// <summary>
            /// One-based block number set by PNP:FILE:BLOC:NUMB and used by the next data query.
            /// </summary>
            private int block;

            public Instrument(string pnpFile)
            {
                var file = Encoding.UTF8.GetBytes(pnpFile);
                // Splits the file bytes at half the length, and the second half takes the extra
                // byte when the length is odd. The factory has to fetch both blocks and join them
                // to read the file.
                fileBlocks = new List<byte[]> { file.Take(file.Length / 2).ToArray(), file.Skip(file.Length / 2).ToArray() };
            }

            /// <summary>
            /// Write-only, so tests can fill answers with initializer syntax; setting a key again
            /// overwrites it.
            /// </summary>
            public string this[string query] { set => answers[query] = value; }

            public Dictionary<string, byte[]> Blocks { get; } = new Dictionary<string, byte[]>();

            /// <summary>
            /// Every write in order, with the trailing newline removed and queries included.
            /// </summary>
            public List<string> Commands { get; } = new List<string>();

            public override int Timeout { get; set; } = 2000;

            /// <summary>
            /// Checks run in order: the fixed identity and PnP file commands first, then Blocks,
            /// then any other query from the table. A two-part "X v" command updates "X?" only when
            /// that key exists. Anything else, such as *CLS or INIT, is only logged.
            /// </summary>
            public override Task Write(byte[] data)
            {
                var command = Encoding.UTF8.GetString(data).TrimEnd('\n');
                Commands.Add(command);
                // Values with spaces split into more than two parts, so they never update the
                // table.
                var parts = command.Split(' ');
                if (command == "*IDN?")
                    Reply("CALRIRA,7300-A,1234,1.0\n");
                else if (command == "PNP:AVA?")
                    Reply("1\n");
                else if (command == "PNP:FILE:BLOC:TOT?")
                    Reply(fileBlocks.Count.ToString(CultureInfo.InvariantCulture) + "\n");
                else if (parts[0] == "PNP:FILE:BLOC:NUMB")
                    block = int.Parse(parts[1], CultureInfo.InvariantCulture);
                else if (command == "PNP:FILE:BLOC:DATA?")
                    ReplyBlock(fileBlocks[block - 1]);
                else if (Blocks.TryGetValue(command, out var blockData))
                    ReplyBlock(blockData);
                else if (command.EndsWith("?"))
                    Reply(answers[command] + "\n");
                else if (parts.Length == 2 && answers.ContainsKey(parts[0] + "?"))
                    answers[parts[0] + "?"] = parts[1];
                // Returns an already completed task; nothing is sent anywhere.
                return Task.FromResult(0);
            }

            private void Reply(string text) => output.Enqueue(Encoding.UTF8.GetBytes(text));

            /// <summary>
            /// Wraps the data in an IEEE 488.2 definite-length block: '#', the number of length
            /// digits, the length, then the bytes. For 12 bytes the header is "#212".
            /// </summary>
            private void ReplyBlock(byte[] data)
            {
                var length = data.Length.ToString(CultureInfo.InvariantCulture);
                output.Enqueue(Encoding.ASCII.GetBytes("#" + length.Length + length).Concat(data).ToArray());
            }

            /// <summary>
            /// Each call takes one queued reply; reading with nothing queued makes Queue.Dequeue
            /// throw InvalidOperationException.
            /// </summary>
            public override Task<byte[]> Read() => Task.FromResult(output.Dequeue());

            /// <summary>
            /// Always 1, whatever has been written.
            /// </summary>
            public override Task<byte> ReadStatusByte() => Task.FromResult((byte)1);

            public override Task ClearDevice() => Task.FromResult(0);

            /// <summary>
            /// Matches only the same instance.
            /// </summary>
            public override bool IsSameDevice(SensorStream other) => other == this;

            public override void Dispose() { }
        }
    }
}
