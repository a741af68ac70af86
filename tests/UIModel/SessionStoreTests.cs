/*
 * Tests the session store through `TestContext.SessionList` and the files in `TempSystemData`'s
 * session folder, which holds one XML file per session. Each test opens sensors or imports files,
 * drives list-entry actions found by class name, and checks both the listed entries and the files
 * on disk. An open session blocks import, delete and a second edit. These refusals show up as
 * exceptions or as messages in `TestView.Errors`. Sessions are closed with `Close`, or released
 * through `ScreenClosed`, before any step that needs them free.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using BrilaNo.Tests.Desktop;
using BrilaNo.UIModel;
using Calrira.Sessions;
using Xunit;

namespace BrilaNo.Tests.UIModel
{
    /// <summary>The session store behind the sensor screens and the session list.</summary>
    public class SessionStoreTests
    {
        [Fact]
        public void SensorGetsItsOwnSessionWhichIsFoundAgainAfterARestart()
        {
            using (var storage = new TempSystemData())
                storage.Run(async () =>
                {
                    var sensor = storage.Sensor("A1");
                    var context = new TestContext(storage);
                    var model = await context.CreateSensorModel(sensor);
                    var session = model.Data.SessionData.SessionModel;

                    // A first sensor gets a new serial session, written at once and listed.
                    Assert.False(session.IsNewSession);
                    // The folder starts empty, so its one file is A1's session.
                    Assert.Single(Directory.GetFiles(storage.SessionFolder));
                    Assert.Contains("A1", context.SessionEntries().Single().Name);
                    await sensor.Close(session);

                    // A new `TestContext` on the same storage plays the part of a restart.
                    var sameSensor = storage.Sensor("A1");
                    var again = (await new TestContext(storage).CreateSensorModel(sameSensor)).Data.SessionData.SessionModel;
                    await sameSensor.Close(again);
                    // A serial lookup shows the restart matched the session by A1's serial. The
                    // file count shows no second file was written.
                    Assert.IsType<SessionManager.SessionLookupSerial>(again.CreateLookup());
                    Assert.Single(Directory.GetFiles(storage.SessionFolder));
                    // Nothing reached `LogError` or `LogException` during these steps.
                    Assert.Empty(storage.Logged);

                    // A stored file that does not parse fails the start, and is let go of all the same.
                    var broken = Path.Combine(storage.SessionFolder, "broken.xml");
                    // Unfinished XML that cannot parse.
                    File.WriteAllText(broken, "<Session");
                    // `SessionManager.Create` reads the stored files, and the bad one makes it
                    // throw.
                    await Assert.ThrowsAnyAsync<System.Xml.XmlException>(() => SessionManager.Create(storage));
                    // Opening with `FileShare.None` throws if any handle to the file is still
                    // open, so success shows the failed start released it.
                    File.Open(broken, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
                });
        }

        [Fact]
        public void PresetsAreListedFirstAndTheDefaultPresetServesNewSensorsOfTheFamily()
        {
            using (var storage = new TempSystemData())
                storage.Run(async () =>
                {
                    var context = new TestContext(storage);
                    var sensor = storage.Sensor("A1");
                    var session = (await context.CreateSensorModel(sensor)).Data.SessionData.SessionModel;
                    var view = new TestView();

                    // The first save makes a preset named "Bench" that is not the default.
                    view.SavePreset = preset => { preset.IsDefaultPreset = false; preset.PresetName = "Bench"; return true; };
                    await context.SessionEntries().Single().Action("SaveAsPresetAction").Run(view);
                    // Accepting the dialog unchanged yields the family's default preset, which the
                    // assertions below find under the resource name.
                    view.SavePreset = preset => true;
                    // Two entries exist by now, so the sensor's own session is picked by its
                    // serial.
                    await context.SessionEntries().Single(entry => entry.Name.Contains("A1")).Action("SaveAsPresetAction").Run(view);

                    var names = context.SessionEntries().Select(entry => entry.Name).ToList();
                    // Three entries, in order: default preset, "Bench" preset, then A1's session.
                    Assert.Equal(3, names.Count);
                    Assert.Equal(BrilaNo.CommonResources.Properties.Resources.DefaultPreset, names[0]);
                    Assert.Contains("Bench", names[1]);
                    Assert.Contains("A1", names[2]);

                    // A sensor with no session of its own opens on the family's default preset.
                    var other = storage.Sensor("B2");
                    var otherModel = await context.CreateSensorModel(other);
                    // The lookup type shows B2's session came from the default preset.
                    Assert.IsType<SessionManager.SessionLookupDefaultPreset>(otherModel.Data.SessionData.SessionModel.CreateLookup());
                    await sensor.Close(session);
                    await other.Close(otherModel.Data.SessionData.SessionModel);
                });
        }

        /// <summary>
        /// A sensor's file gets that sensor's own entry even when the family has a default preset,
        /// which stays as it was.
        /// </summary>
        [Fact]
        public void ImportAddsASessionAndRefusesFilesWithoutFamilyOrForASessionInUse()
        {
            using (var storage = new TempSystemData())
                storage.Run(async () =>
                {
                    var context = new TestContext(storage);
                    // The same family that `TestSensor` reports.
                    const string family = "<model-family>5010</model-family>";
                    // Builds a minimal session document with the given fields inside. This local
                    // function hides `System.IO.File`, which is why the file reads below name it
                    // in full.
                    Stream File(string fields) => new MemoryStream(Encoding.UTF8.GetBytes("<session version=\"6\"><model>5015</model>" + fields + "</session>"));

                    // First a file with a family but no serial, then one for serial B2, which is
                    // listed after it.
                    await context.SessionList.ImportSession(File(family));
                    await context.SessionList.ImportSession(File(family + "<serial>B2</serial>"));
                    Assert.Contains("B2", context.SessionEntries()[1].Name);
                    // Each accepted import wrote its own file.
                    var files = Directory.GetFiles(storage.SessionFolder).Select(System.IO.File.ReadAllText).ToList();
                    Assert.Equal(2, files.Count);
                    // Exactly one of the two stored files is B2's.
                    Assert.Single(files, text => text.Contains("B2"));

                    // A file without a model family is refused. The exception type is checked by
                    // name only, since the test does not reference it.
                    var error = await Assert.ThrowsAnyAsync<System.Exception>(() => context.SessionList.ImportSession(File("")));
                    Assert.Equal("InvalidSensorFileException", error.GetType().Name);

                    var sensor = storage.Sensor("B2");
                    var session = (await context.CreateSensorModel(sensor)).Data.SessionData.SessionModel;
                    // Importing B2's session again while B2's screen holds it open is refused.
                    await Assert.ThrowsAsync<SessionInUseException>(() => context.SessionList.ImportSession(File(family + "<serial>B2</serial>")));
                    await sensor.Close(session);
                    // The two refused imports added no entry.
                    Assert.Equal(2, context.SessionEntries().Count);
                });
        }

        [Fact]
        public void DeleteIsRefusedWhileTheSessionIsOpenAndWorksOnceItIsClosed()
        {
            using (var storage = new TempSystemData())
                storage.Run(async () =>
                {
                    var context = new TestContext(storage);
                    var sensor = storage.Sensor("A1");
                    var session = (await context.CreateSensorModel(sensor)).Data.SessionData.SessionModel;
                    var view = new TestView();
                    // The action is fetched once and reused, both before and after the close.
                    var delete = context.SessionEntries().Single().Action("DeleteSessionAction");

                    // While the sensor holds the session, delete reports one error and leaves the
                    // file in place.
                    await delete.Run(view);
                    Assert.Single(view.Errors);
                    Assert.Single(Directory.GetFiles(storage.SessionFolder));

                    await sensor.Close(session);
                    await delete.Run(view);
                    // Still one error, so the second delete reported nothing new.
                    Assert.Single(view.Errors);
                    Assert.Empty(Directory.GetFiles(storage.SessionFolder));
                    Assert.Empty(context.SessionEntries());
                });
        }

        [Fact]
        public void EditOpensTheSessionWithoutItsSensorAndASecondEditIsRefusedUntilTheFirstIsClosed()
        {
            using (var storage = new TempSystemData())
                storage.Run(async () =>
                {
                    var context = new TestContext(storage);
                    var sensor = storage.Sensor("A1");
                    var session = (await context.CreateSensorModel(sensor)).Data.SessionData.SessionModel;
                    // Closed first, so that Edit can open the session.
                    await sensor.Close(session);
                    var view = new TestView();
                    var edit = context.SessionEntries().Single().Action("EditSessionAction");

                    // Edit opens a screen through `OpenSensorView`, which `TestView` records in
                    // `Opened`.
                    await edit.Run(view);
                    var opened = Assert.Single(view.Opened);
                    // Registered so that `Run` disposes the edit's sensor at the end.
                    storage.Sensors.Add(opened.Data.SessionData.GetSensor());
                    // The session opens on a `DummySensor` in place of real hardware.
                    Assert.IsType<DummySensor>(opened.Data.SessionData.GetSensor());
                    // The screen shows the reading of the stored session's mode.
                    Assert.Equal("Power", opened.Data.Readings.Single().Name);

                    // A second edit while the first screen is open gives one error and opens no
                    // screen.
                    await edit.Run(view);
                    Assert.Single(view.Errors);
                    Assert.Single(view.Opened);

                    // Closing the edit's screen frees the session for another edit, then a delete.
                    opened.ScreenClosed();
                    // The release happens after `ScreenClosed` returns, so the test polls until it
                    // does.
                    await DesktopDeviceListTests.Until(() => !session.SessionInUse());
                    await edit.Run(view);
                    Assert.Equal(2, view.Opened.Count);
                    view.Opened[1].ScreenClosed();
                    await DesktopDeviceListTests.Until(() => !session.SessionInUse());
                    await context.SessionEntries().Single().Action("DeleteSessionAction").Run(view);
                    Assert.Empty(context.SessionEntries());
                });
        }
    }
}
