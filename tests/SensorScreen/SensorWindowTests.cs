/*
 * Exercises the sensor window model against the DeviceStandIn network device. OnSensor starts the
 * device, adds it as a connection through DesktopDeviceListTests and opens it. It waits until the
 * first reading shows, then hands the opened IDesktopSensorModel to the test. Menu items are found
 * by walking their header texts with Item and run with a UIModel.TestView whose callbacks fill in
 * dialogs as a user would. The constructor points XDG_CONFIG_HOME at a new temporary directory for
 * each test instance, so the session files the window writes can be read back by SessionFiles;
 * Dispose deletes that directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using BrilaNo.Desktop;
using BrilaNo.Tests.Desktop;
using BrilaNo.UIModel;
using Calrira.SensorLibrary;
using Calrira.Utilities;
using MeterStandIn;
using Newtonsoft.Json.Linq;
using Xunit;
using R = BrilaNo.CommonResources.Properties.Resources;

namespace BrilaNo.Tests.SensorScreen
{
    /// <summary>
    /// The sensor window as the desktop program opens it: the network device stand-in is connected
    /// from the device list of the program's own UIModelFactory, and the window's menus are run
    /// with a test view answering the dialogs as a user would.
    /// </summary>
    public class SensorWindowTests : IDisposable
    {
        /// <summary>
        /// The N-formatted Guid makes the directory name unique, so tests running in parallel or
        /// after a crash never share a config home.
        /// </summary>
        private readonly string configHome = Path.Combine(Path.GetTempPath(), "brilano-screen-" + Guid.NewGuid().ToString("N"));

        public SensorWindowTests()
        {
            Directory.CreateDirectory(configHome);
            // This sets a process-wide environment variable before any window opens; the session
            // file checks below rely on the window writing under this directory.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configHome);
        }

        /// <summary>
        /// A recursive delete, because the window writes session files in subdirectories;
        /// SessionFiles searches with AllDirectories.
        /// </summary>
        public void Dispose() => Directory.Delete(configHome, true);

        [Fact]
        public void ReadingsShowTheDevicesValuesAndStatusesInTheListAndTheTable()
        {
            OnSensor(async sensor =>
            {
                // The stand-in's reflected power passes through Warning into Alarm within seconds.
                var reflected = sensor.Readings[1];
                // A set, so a status reported many times counts once and only the two sought
                // states matter.
                var seen = new HashSet<StatusModel>();
                // The status is recorded on every PropertyChanged, whatever property changed, so a
                // brief Warning between polls of Until is not missed.
                reflected.PropertyChanged += (sender, e) => seen.Add(reflected.ReadingStatus);
                await DesktopDeviceListTests.Until(() => seen.Contains(StatusModel.Warning) && seen.Contains(StatusModel.Critical));
                // The forward reading is shown in watts.
                Assert.EndsWith(" W", sensor.Readings[0].ResultDisplay);

                var tables = Assert.IsAssignableFrom<IPanelContentModelReadingTable>(sensor.ViewPanel).ReadingTable.Tables;
                // Flattens every cell of every table, row by row, to show that the forward reading
                // object itself is placed in the table.
                var cells = tables.SelectMany(table => Enumerable.Range(0, table.RowCount)
                    .SelectMany(row => Enumerable.Range(0, table.ColumnCount).Select(column => table.ReadingDataAt(row, column))));
                Assert.Contains(sensor.Readings[0], cells);
            });
        }

        [Fact]
        public void PausedUpdatesKeepTheShownValuesUntilResumed()
        {
            OnSensor(async sensor =>
            {
                // Enable Updates is a check item: one run unchecks it and pauses, a second run
                // checks it again.
                var enable = Item(sensor, R.ToolsMenuHeader, R.EnableUpdates);
                var title = sensor.Title;
                await enable.Run(new UIModel.TestView());
                Assert.False(enable.IsChecked);
                // The title changes while paused and returns to the saved value on resume.
                Assert.NotEqual(title, sensor.Title);
                var shown = sensor.Readings[0].ResultDisplay;
                // Half a second with the same display shows that paused updates keep the shown
                // value.
                await Task.Delay(500);
                Assert.Equal(shown, sensor.Readings[0].ResultDisplay);

                await enable.Run(new UIModel.TestView());
                Assert.True(enable.IsChecked);
                Assert.Equal(title, sensor.Title);
                // Resuming is proved by waiting for the display to move away from the paused
                // value.
                await DesktopDeviceListTests.Until(() => sensor.Readings[0].ResultDisplay != shown);
            });
        }

        [Fact]
        public void ModeAndDeviceActionMenusComeFromTheDevice()
        {
            OnSensor(sensor =>
            {
                // Single fails unless the device offers exactly one mode, and that mode must be
                // checked as the active one.
                var mode = Assert.Single(Item(sensor, R.ToolsMenuHeader, R.SensorMode).Items);
                Assert.True(mode.IsChecked);
                // The device offers no actions, so the menu item is disabled, and it has no
                // configurations either.
                Assert.False(Item(sensor, R.ToolsMenuHeader, R.DeviceActions).IsEnabled);
                Assert.Empty(sensor.Configurations);
                return Task.CompletedTask;
            });
        }

        /// <summary>
        /// Each batch passing the interval and the condition is one line after the header (every
        /// 0.1 s for half a second); a condition never met leaves the header alone.
        /// </summary>
        [Fact]
        public void LoggingWritesTheBatchesThatMeetTheCondition()
        {
            // Snapshot of log files that already exist, so only the files this test creates are
            // counted and deleted.
            var before = Directory.Exists(FileHelper.ExternalLogsDir) ? Directory.GetFiles(FileHelper.ExternalLogsDir) : new string[0];
            try
            {
                OnSensor(async sensor =>
                {
                    // The first pass uses comparison index 1 with the interval on, the second
                    // index 0 with the interval off; the assertions below expect the first to log
                    // entries and the second never to meet its condition.
                    foreach (var comparison in new[] { 1, 0 })
                    {
                        var view = new UIModel.TestView
                        {
                            LoggingOptions = editor =>
                            {
                                editor.LoggingIntervalSelected = comparison == 1;
                                editor.LoggingIntervalValue = "0.1";
                                editor.LoggingIntervalValueUnitSelectedIndex = 0;
                                editor.LoggingConditionSelected = true;
                                editor.LoggingConditionComparisonSelectedIndex = comparison;
                                editor.LoggingConditionValue = "0";
                                // The condition unit is picked by the index of watts in the power
                                // kind's list, so a reordered unit list still selects watts.
                                editor.LoggingConditionValueUnitSelectedIndex = UnitKind.Power.Units.IndexOf(UnitKind.Power.Watts);
                                // The dialog is accepted only if the editor judges these entries
                                // valid.
                                return editor.IsValid;
                            },
                        };
                        // These menu texts are matched as literal strings, not resource names.
                        await Item(sensor, R.FileMenuHeader, "START LOGGING").Run(view);
                        await Task.Delay(500);
                        await Item(sensor, R.FileMenuHeader, "STOP LOGGING").Run(view);
                    }
                });
                // Ordered by creation time, so logs[0] is the first pass's file and logs[1] the
                // second's.
                var logs = Directory.GetFiles(FileHelper.ExternalLogsDir).Except(before).OrderBy(File.GetCreationTimeUtc).Select(File.ReadAllLines).ToList();
                Assert.Equal(2, logs.Count);
                // For example, a 0.1 s interval over a 0.5 s wait gives about five entries plus
                // the header; the 4 to 8 line range allows for timing.
                Assert.InRange(logs[0].Length, 4, 8);
                var entry = JObject.Parse(logs[0][1]);
                Assert.Equal("Measurement.ForwardAveragePower", (string)entry["results"][0]["reading"]);
                Assert.True((double)entry["results"][0]["value"] > 0);
                // The second file holds only its header, because its condition was never met.
                Assert.Single(logs[1]);
            }
            finally
            {
                // Runs even when an assertion fails, so files from this test never leak into later
                // runs.
                foreach (var file in Directory.GetFiles(FileHelper.ExternalLogsDir).Except(before))
                    File.Delete(file);
            }
        }

        /// <summary>
        /// A graph made from the Graphs menu is shown, fed with readings and saved in the session;
        /// Delete takes it off the menu and out of the session.
        /// </summary>
        [Fact]
        public void NewGraphIsShownFedAndSavedAndDeleteRemovesIt()
        {
            OnSensor(async sensor =>
            {
                // GraphCreator names the graph "Trend"; Check answers yes only when asked about
                // "Trend".
                var view = new UIModel.TestView { GraphCreator = creator => { creator.GraphName = "Trend"; return true; }, Check = name => name == "Trend" };
                await Item(sensor, R.Graphs, R.NewGraph, R.NewTimeGraph).Run(view);

                var graph = Assert.IsAssignableFrom<IXYDataGraphModel>(Assert.IsAssignableFrom<IPanelContentModelGraph>(sensor.ViewPanel).Graph);
                Assert.Equal("Trend", graph.Name);
                // Waits until more than two points have arrived across all segments of the first
                // trace, which shows the graph is being fed.
                await DesktopDeviceListTests.Until(() => graph.XYData.Traces[0].Segments.Sum(segment => segment.DataPoints.Count) > 2);
                // The session on disk must already mention the new graph.
                Assert.Contains(SessionFiles(), text => text.Contains("Trend"));

                await Item(sensor, R.Graphs, R.DeleteGraph).Run(view);
                Assert.IsAssignableFrom<IPanelContentModelReadingTable>(sensor.ViewPanel);
                // Item with only the Graphs header returns that menu, whose items must no longer
                // list "Trend".
                Assert.DoesNotContain(Item(sensor, R.Graphs).Items, item => item.Text == "Trend");
                Assert.DoesNotContain(SessionFiles(), text => text.Contains("Trend"));
            });
        }

        private IEnumerable<string> SessionFiles() =>
            Directory.GetFiles(configHome, "*.session", SearchOption.AllDirectories).Select(File.ReadAllText).ToList();

        /// <summary>
        /// Each step uses Single, so a missing or duplicated text at any level throws; an empty
        /// path returns null.
        /// </summary>
        private static IDesktopMenuItem Item(IDesktopSensorModel sensor, params string[] path)
        {
            IEnumerable<IDesktopMenuItem> items = sensor.MenuBar.Menus;
            IDesktopMenuItem item = null;
            foreach (var text in path)
            {
                item = items.Single(entry => entry.Text == text);
                items = item.Items;
            }
            return item;
        }

        /// <summary>
        /// Connects the stand-in from the device list and runs the test on the window's model once
        /// the first readings are shown.
        /// </summary>
        private static void OnSensor(Func<IDesktopSensorModel, Task> test)
        {
            using (var standIn = new DeviceStandIn(IPAddress.Loopback, 0, 0, 0))
            {
                standIn.Start();
                DesktopDeviceListTests.Run(async (list, view) =>
                {
                    await DesktopDeviceListTests.AddConnection(list, view, standIn.NetworkDeviceUrl.TrimEnd('/'));
                    // Runs the default action of the first item of the second list entry, and
                    // exactly one window must open.
                    await list.Entries[1].Items[0].DefaultAction(view);
                    var sensor = Assert.Single(view.Opened);
                    // Tests start only once the first reading shows text, so none of them sees an
                    // empty display.
                    await DesktopDeviceListTests.Until(() => sensor.Readings[0].ResultDisplay != string.Empty);
                    await test(sensor);
                });
            }
        }
    }
}
