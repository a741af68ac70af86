using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using BrilaNo.Desktop;
using BrilaNo.UIModel;
using Calrira.SensorLibrary.Network.Sockets;
using Calrira.Utilities;
using MeterStandIn;
using Newtonsoft.Json.Linq;
using Nito.AsyncEx;
using Xunit;

namespace BrilaNo.Tests.Desktop
{
    /// <summary>
    /// The device list as the desktop window drives it: the program's own UIModelFactory on a
    /// synchronization context (as the WPF UI thread gives it), a test view in the window's place,
    /// and the meter stand-in on 127.0.0.1. The storage folder is the one SystemDataDesktop picks,
    /// under a temporary XDG_CONFIG_HOME.
    /// </summary>
    public class DesktopDeviceListTests : IDisposable
    {
        private readonly string configHome = Path.Combine(Path.GetTempPath(), "brilano-desktop-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// The folder must exist, or the system reports no application data folder at all.
        /// </summary>
        public DesktopDeviceListTests()
        {
            Directory.CreateDirectory(configHome);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configHome);
        }

        public void Dispose()
        {
            if (Directory.Exists(configHome))
                Directory.Delete(configHome, true);
        }

        private string RememberedDevicesFile => Path.Combine(configHome, "Calrira RF Meter", "remembered_devices");

        private JArray RememberedOnDisk() => JArray.Parse(File.ReadAllText(RememberedDevicesFile));

        [Fact]
        public void DeviceListShowsItsGroupsWithTheDevicesRememberedOnDisk()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(RememberedDevicesFile));
            File.WriteAllText(RememberedDevicesFile, "[{\"Type\":\"BNDConnection\",\"Url\":\"http://127.0.0.1:9\"}]");

            Run(async (list, view) =>
            {
                Assert.Equal(new[] { "Sensors", "Remembered Devices", "Found Devices" }, list.Entries.Select(group => group.Name));
                await Until(() => list.Entries[1].Items.Count == 1);
                Assert.Equal("Kestrel Network Device: http://127.0.0.1:9", list.Entries[1].Items[0].Name);
            });
        }

        [Fact]
        public void AddedConnectionIsRememberedOnDiskAndAnEmptyUrlIsRefused()
        {
            Run(async (list, view) =>
            {
                view.Edit = model => { Assert.False(model.IsValid); return true; };
                await list.AddNewConnectionAction.Run(view);
                Assert.Empty(list.Entries[1].Items);
                Assert.False(File.Exists(RememberedDevicesFile));

                await AddConnection(list, view, "http://127.0.0.1:9");
                Assert.Equal("Kestrel Network Device: http://127.0.0.1:9", Assert.Single(list.Entries[1].Items).Name);
                Assert.Equal("http://127.0.0.1:9", (string)Assert.Single(RememberedOnDisk())["Url"]);
            });
        }

        [Fact]
        public void NetworkScanListsTheCpmStandIn()
        {
            using (var standIn = new DeviceStandIn(IPAddress.Loopback, 0, 0, 0, "Desk"))
            {
                standIn.Start();
                Run(async (list, view) =>
                {
                    XPortDeviceScanner.Target = new IPEndPoint(IPAddress.Loopback, standIn.DiscoveryPort);
                    await list.NetworkScanAction.Run(view);
                    Assert.Equal("CPM: Desk (127.0.0.1)", Assert.Single(list.Entries[2].Items).Name);
                });
            }
        }

        /// <summary>
        /// The remembered entry connects, the sensor window opens on a model whose readings are
        /// those the stand-in serves, and Disconnect takes the sensor off the list again.
        /// </summary>
        [Fact]
        public void ConnectingOpensTheSensorViewWithTheStandInsReadingsAndDisconnectRemovesIt()
        {
            using (var standIn = new DeviceStandIn(IPAddress.Loopback, 0, 0, 0))
            {
                standIn.Start();
                Run(async (list, view) =>
                {
                    await AddConnection(list, view, standIn.NetworkDeviceUrl.TrimEnd('/'));
                    await list.Entries[1].Items[0].DefaultAction(view);

                    Assert.Empty(view.Errors);
                    var sensor = Assert.Single(view.Opened);
                    Assert.Equal(new[] { "Forward", "Reflected", "Line", "Envelope" }, sensor.Readings.Select(reading => reading.Reading.Name));
                    Assert.Equal(new[] { "_File", "_Tools", "Graphs" }, sensor.MenuBar.Menus.Take(3).Select(menu => menu.Text));
                    Assert.NotNull(sensor.ViewPanel);
                    // The line status is text, shown as served; it changes with time, so the
                    // view is compared with the last page served until both agree.
                    await Until(() => sensor.Readings[2].ResultDisplay ==
                        (string)JObject.Parse(standIn.LastServed("data/live") ?? "{}").SelectToken("channels[0].status"));
                    Assert.False(list.Entries[1].Items[0].IsEnabled);

                    var sensorEntry = Assert.Single(list.Entries[0].Items);
                    await sensorEntry.Actions.Single(action => action.Name == "Disconnect").Run(view);
                    await Until(() => list.Entries[0].Items.Count == 0);
                    Assert.True(list.Entries[1].Items[0].IsEnabled);
                });
            }
        }

        /// <summary>
        /// A device found by the scan is remembered as soon as the user connects to it; the CPM
        /// pages themselves (port 80) are not needed for that.
        /// </summary>
        [Fact]
        public void ConnectingAFoundDeviceRemembersIt()
        {
            using (var standIn = new DeviceStandIn(IPAddress.Loopback, 0, 0, 0, "Desk"))
            {
                standIn.Start();
                Run(async (list, view) =>
                {
                    XPortDeviceScanner.Target = new IPEndPoint(IPAddress.Loopback, standIn.DiscoveryPort);
                    await list.NetworkScanAction.Run(view);
                    await list.Entries[2].Items.Single().DefaultAction(view);

                    Assert.Empty(list.Entries[2].Items);
                    Assert.Equal("CPM: Desk (127.0.0.1)", list.Entries[1].Items.Single().Name);
                    Assert.Equal("CPMConnection", (string)Assert.Single(RememberedOnDisk())["Type"]);
                });
            }
        }

        [Fact]
        public void EditAndForgetChangeTheRememberedListOnDisk()
        {
            Run(async (list, view) =>
            {
                await AddConnection(list, view, "http://127.0.0.1:9");
                await AddConnection(list, view, "http://127.0.0.1:10");

                // The editor opens on a valid connection as valid.
                view.Edit = model => { Assert.True(model.IsValid); model.Properties.Single().Value = "http://127.0.0.1:11"; return true; };
                await list.Entries[1].Items[0].Actions[0].Run(view);
                Assert.Equal(new[] { "http://127.0.0.1:11", "http://127.0.0.1:10" }, RememberedOnDisk().Select(device => (string)device["Url"]));

                await list.Entries[1].Items[1].Actions.Single(action => action.Name == "Forget Device").Run(view);
                Assert.Equal("http://127.0.0.1:11", (string)Assert.Single(RememberedOnDisk())["Url"]);
                Assert.Single(list.Entries[1].Items);
            });
        }

        internal static async Task AddConnection(IDeviceListModel<IDesktopSensorModel> list, TestView view, string url)
        {
            view.Edit = model => { model.Properties.Single().Value = url; return model.IsValid; };
            await list.AddNewConnectionAction.Run(view);
        }

        /// <summary>
        /// Builds the program's factory on an AsyncContext and runs the test there, as the main
        /// window runs on the UI thread.
        /// </summary>
        internal static void Run(Func<IDeviceListModel<IDesktopSensorModel>, TestView, Task> test)
        {
            AsyncContext.Run(async () =>
            {
                var factory = new UIModelFactory();
                try
                {
                    await test(factory.ContextModel.DeviceList, new TestView());
                }
                finally
                {
                    factory.Dispose();
                }
            });
        }

        /// <summary>
        /// The condition is asked once per turn and its last answer is the result, so a condition
        /// that changes with time is not asked again after it was met.
        /// </summary>
        internal static async Task Until(Func<bool> condition)
        {
            bool met = false;
            for (int i = 0; i < 500 && !(met = condition()); i++)
                await Task.Delay(20);
            Assert.True(met);
        }

        /// <summary>
        /// The main window's part: it picks the network device type in the choice dialog, fills
        /// the property editor through Edit and records what the model shows.
        /// </summary>
        internal sealed class TestView : IDeviceListView<IDesktopSensorModel>
        {
            public Func<IPropertyEditorModel, bool> Edit { get; set; }
            public List<string> Errors { get; } = new List<string>();
            public List<IDesktopSensorModel> Opened { get; } = new List<IDesktopSensorModel>();

            public Task ShowErrorMessage(string message)
            {
                Errors.Add(message);
                return Task.CompletedTask;
            }

            public Task ShowTaskMessage(Func<Task> task, string message) => task();

            public Task<T> ShowTaskMessage<T>(Func<Task<T>> task, string message) => task();

            public Task<Option<TChoice>> ShowChoiceDialog<TChoice>(string title, IReadOnlyList<TChoice> choices, INameSelector<TChoice> nameSelector) =>
                Task.FromResult(Option.Some(choices.Single(choice => nameSelector.GetName(choice) == "Calrira Network Device")));

            public Task<bool> EditProperties(IPropertyEditorModel model) => Task.FromResult(Edit(model));

            public void OpenSensorView(IDesktopSensorModel sensor) => Opened.Add(sensor);
        }
    }
}
