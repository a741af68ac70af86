using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Calrira.SensorLibrary;
using Calrira.SensorLibrary.Sensors;
using Xunit;

namespace BrilaNo.Tests.SensorLibrary
{
    /// <summary>
    /// The pulse readings a PnP sensor derives from its power time series, read through the PnP
    /// sensor factory from an instrument that serves a generated trace.
    /// </summary>
    public class PulseAnalysisTests
    {
        private const int SampleCount = 300;
        private const double SampleInterval = 1e-6;

        private const string PnPFile = @"<Instrument>
  <PnPXMLRevision>2.0</PnPXMLRevision>
  <CalibrationStatusMask>0</CalibrationStatusMask>
  <CalibrationStatusOkValue>0</CalibrationStatusOkValue>
  <Timestamp Resolution='1' IsRelative='true' />
  <ConfigurationParameters />
  <Functions />
  <Modes>
    <Mode Name='Trace'>
      <Label>Trace</Label>
      <Functions />
      <ConfigurationParameters />
      <Measurements>
        <UniformSequenceMeasurement Name='Measurement.PowerTimeSeries'>
          <Label>Power</Label>
          <Unit>Unit.Watts</Unit>
          <Range><Minimum>0</Minimum><Maximum>100</Maximum></Range>
          <ExecutionTime>00:00:01</ExecutionTime>
          <TextDatasetSource><TextDatasetName>Trace</TextDatasetName><FieldName>Power</FieldName></TextDatasetSource>
          <UnitX>Unit.Seconds</UnitX>
          <XMinimum Field='Start' />
          <XMaximum Field='Start' />
          <XInterval Field='Interval' />
        </UniformSequenceMeasurement>
      </Measurements>
    </Mode>
  </Modes>
  <TextDatasets>
    <TextDataset Name='Trace'>
      <Query>TRAC?</Query>
      <Length>302</Length>
      <MeasurementAvailableMask>1</MeasurementAvailableMask>
      <Timestamp Field='Start' />
      <Fields>
        <TextDatasetField Name='Start'><Type>System.Single</Type><ValueIndex>0</ValueIndex><StatusIndex>0</StatusIndex></TextDatasetField>
        <TextDatasetField Name='Interval'><Type>System.Single</Type><ValueIndex>1</ValueIndex><StatusIndex>0</StatusIndex></TextDatasetField>
        <TextDatasetField Name='Power'><Type>System.Single[]</Type><ElementCount>300</ElementCount><ValueIndex>2</ValueIndex><StatusIndex>0</StatusIndex></TextDatasetField>
      </Fields>
    </TextDataset>
  </TextDatasets>
</Instrument>";

        [Fact]
        public async Task PulseReadingsMeasureTheGeneratedTrain()
        {
            // A 100-sample period starting low: a 10-sample ramp from 0 W to 10 W, one sample of
            // 11 W overshoot, high until sample 50, a 10-sample ramp down, then 0 W.
            var trace = Enumerable.Range(0, SampleCount).Select(i => (i + 70) % 100).Select(t =>
                t < 10 ? t : t == 11 ? 11 : t < 50 ? 10 : t < 60 ? 60 - t : 0).Select(v => (double)v).ToArray();

            var readings = await ReadPulseReadings(trace);

            // The states are histogram bin centres, a hundredth of a watt off 0 W and 10 W, so
            // the times come out that much short of their nominal values.
            Assert.Equal(50e-6, readings[ReadingIDs.PulseWidth], 0.05e-6);
            Assert.Equal(8e-6, readings[ReadingIDs.PulseRiseTime], 0.05e-6);
            Assert.Equal(100e-6, readings[ReadingIDs.PulsePeriod], 0.01e-6);
            Assert.Equal(50, readings[ReadingIDs.DutyCycle], 0.05);
            Assert.Equal(10000, readings[ReadingIDs.PRF], 1);
            Assert.Equal(10, readings[ReadingIDs.PostRiseTransitionOvershoot], 0.1);
        }

        [Fact]
        public async Task FlatTraceGivesNoPulse()
        {
            var readings = await ReadPulseReadings(Enumerable.Repeat(5d, SampleCount).ToArray());

            Assert.True(double.IsNaN(readings[ReadingIDs.PulseWidth]));
            Assert.True(double.IsNaN(readings[ReadingIDs.DutyCycle]));
        }

        private static async Task<Dictionary<ReadingID, double>> ReadPulseReadings(double[] trace)
        {
            // The trace dataset holds the x start, the x interval and the samples.
            var instrument = new PnPFileTests.Instrument(PnPFile)
            {
                ["STAT:MEAS:COND?"] = "1",
                ["TRAC?"] = string.Join(",", new[] { 0d, SampleInterval }.Concat(trace).Select(v => v.ToString("R", CultureInfo.InvariantCulture))),
            };

            var sensor = (await new SensorPnPFactory().CreateSensor(instrument)).Value;

            var results = await sensor.ReadValues();

            return results.OfType<ReadingResult.DoubleResult>().ToDictionary(result => result.Reading.ID, result => result.Value);
        }
    }
}
