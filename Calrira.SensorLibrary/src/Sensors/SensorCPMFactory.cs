/*
 * Detects sensors that answer over HTTP with the CPM protocol and wraps them as a Sensor that
 * reports per-channel power, match and user-input readings. CreateSensor fetches one XML snapshot,
 * and the SensorCPM constructor takes the channel count, user-input count, labels and limits from
 * it to build a fixed list of ReadingInfo objects. CreateMode then caches each reading's enabled
 * flag and Reading descriptor, so it has to run after that list is built. Each ReadValues call
 * later fetches fresh input data under the shared AsyncLock and asks every enabled ReadingInfo to
 * pick its own value out of that XML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Text;
using Calrira.SensorLibrary.Config;
using Calrira.SensorLibrary.Errors;
using Nito.AsyncEx;
using static Calrira.Utilities.ListExtensions;
using System.Globalization;
using Calrira.Utilities;

namespace Calrira.SensorLibrary.Sensors
{
    /// <summary>
    /// Factory that yields a SensorCPM only for HTTP streams speaking the CPM protocol, and an
    /// empty Option for any other stream.
    /// </summary>
    public class SensorCPMFactory : ISensorFactory
    {
        /// <summary>
        /// Returns None instead of throwing when the stream is the wrong kind. A matching stream
        /// gets a 10000 timeout and one "inputs,false" request, and the parsed XML root becomes the
        /// identification data for the new sensor.
        /// </summary>
        public async Task<Option<Sensor>> CreateSensor(SensorStream stream)
        {
            var httpStream = stream as SensorStream.HTTPSensorStream;
            if (httpStream == null)
                return Option.None<Sensor>();

            if (httpStream.Protocol != SensorStream.HTTPSensorStream.HTTPProtocol.CPM)
                return Option.None<Sensor>();

            // The timeout is set on the stream before the first request, so that request and every
            // later ReadValues call on the same stream use it.
            stream.Timeout = 10000;
            var response = XDocument.Parse(await httpStream.GET("inputs,false"));

            return Option.Some<Sensor>(new SensorCPM(httpStream, response.Root));
        }

        private class SensorCPM : Sensor
        {
            /// <summary>
            /// Holds the VSWR alarm thresholds as the exact texts the device uses. The settings
            /// store an index into this list, and ToSubmitBody turns that index back into the text,
            /// so the order of the entries matters.
            /// </summary>
            private static readonly IReadOnlyList<string> vswrAlarmValues = new[] { "0", "125", "150", "175", "200" }.AsReadOnly();

            private readonly OffsetConfig offsetConfig;
            private readonly SmoothingConfig smoothingConfig;
            
            private readonly SensorStream.HTTPSensorStream stream;
            private readonly XElement identificationInfo;

            private readonly CPMSettings cpmSettings;
            private readonly IReadOnlyList<ReadingInfo> readingInfos;
            /// <summary>
            /// Serves as the single lock for this sensor. Both config classes return it as
            /// SensorLock, and ReadValues holds it around each request-and-parse, so config access
            /// and reads share one lock.
            /// </summary>
            private readonly AsyncLock Lock = new AsyncLock();
            /// <summary>
            /// Built once in the constructor and never replaced, because SetCurrentMode does
            /// nothing.
            /// </summary>
            private SensorMode currentMode;

            /// <summary>
            /// Holds one reading slot: UpdateReading caches the enabled flag and Reading
            /// descriptor, and FindResult pulls this slot's value out of a data element.
            /// </summary>
            private abstract class ReadingInfo
            {
                protected ReadingInfo()
                { }

                public abstract void UpdateReading();
                public abstract bool IsEnabled { get; }
                public abstract Reading Reading { get; }

                public abstract ReadingResult FindResult(XElement inputData, DateTime timestamp);
            }

            /// <summary>
            /// Input offset in decibels, from -300 to 300 with fractions allowed. It is kept only
            /// in memory and is read back through OffsetSettingValue.
            /// </summary>
            private sealed class OffsetConfig : RangedConfig
            {
                private readonly SensorCPM sensor;
                private decimal configValue;

                public OffsetConfig(SensorCPM sensor)
                    => this.sensor = sensor;

                /// <summary>
                /// Exposes the raw field so the sensor can read the offset without going through
                /// the base class's locked accessors.
                /// </summary>
                internal decimal ConfigValueInternal => configValue;

                public override string Description => Properties.Resources.Configuration_InputOffset_Description;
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
                /// <summary>
                /// Has nothing to do after an update; the new offset only takes effect when
                /// OffsetSettingValue is next read.
                /// </summary>
                protected override Task OnUpdated() => Task.FromResult(0);
            }

            /// <summary>
            /// Offers smoothing as a choice among 0, 8, 16, 32, 64 and 128. SmoothingSettingValue
            /// parses the chosen Choice's Name as an int, so every Name must be an integer string.
            /// </summary>
            private sealed class SmoothingConfig : ChoiceConfig
            {
                public static readonly ChoiceID ID_0 = new ChoiceID("0");
                public static readonly ChoiceID ID_8 = new ChoiceID("8");
                public static readonly ChoiceID ID_16 = new ChoiceID("16");
                public static readonly ChoiceID ID_32 = new ChoiceID("32");
                public static readonly ChoiceID ID_64 = new ChoiceID("64");
                public static readonly ChoiceID ID_128 = new ChoiceID("128");

                private readonly SensorCPM sensor;

                public SmoothingConfig(SensorCPM sensor)
                {
                    Choices = new Choice[] { new Choice(ID_0, "0"),
                                             new Choice(ID_8, "8"),
                                             new Choice(ID_16, "16"),
                                             new Choice(ID_32, "32"),
                                             new Choice(ID_64, "64"),
                                             new Choice(ID_128, "128") }.AsReadOnly();
                    this.sensor = sensor;
                    // Starts on the first choice, "0", so Value is never unset before the first
                    // edit.
                    ValueInternal = Choices[0];
                }

                protected override AsyncLock SensorLock => sensor.Lock;

                public override ConfigID ID => ConfigIDs.Smoothing;
                public override string Name => ConfigNames.Smoothing; 
                public override string Description => Properties.Resources.Configuration_Smoothing_Description;
                public override bool InvalidatesDevice => false; 
                public override bool IsPersistentConfig => false;
                public override IReadOnlyList<Choice> Choices { get; }

                protected override Choice ValueInternal { get; set; }

                protected override Task OnUpdated() => Task.FromResult(0);
            }

            /// <summary>
            /// Holds per-channel and per-user-input settings in arrays sized once from the counts
            /// found in the data element. Every reading looks up its own index in these arrays.
            /// </summary>
            private sealed class CPMSettings
            {
                public CPMSettings(int numChannels, int numUserInputs)
                {
                    ChannelsEnabled = new bool[numChannels];
                    VSWRAlarmValueIndexes = new int[numChannels];
                    ForwardPowerAlarms = new int[numChannels];
                    MaxPowerValues = new int[numChannels];
                    UsingPushToTalk = new bool[numChannels];

                    UserInputsEnabled = new bool[numUserInputs];
                    UserInputsNormallyOpen = new bool[numUserInputs];

                    ChannelLabels = new string[numChannels];
                    UserInputLabels = new string[numUserInputs];
                }

                public bool[] ChannelsEnabled { get; }
                public int[] VSWRAlarmValueIndexes { get; }
                public int[] ForwardPowerAlarms { get; }
                public int[] MaxPowerValues { get; }
                public bool[] UsingPushToTalk { get; }

                public bool[] UserInputsEnabled { get; }
                public bool[] UserInputsNormallyOpen { get; }

                public string[] ChannelLabels { get; }
                public string[] UserInputLabels { get; }
                public string SiteTitle { get; set; }

                /// <summary>
                /// Fills the arrays from repeated settings elements in document order: the n-th
                /// Settings_En element goes to channel n, and so on. A null element returns at
                /// once, which leaves the arrays at their defaults (false, 0, null) and SiteTitle
                /// null.
                /// </summary>
                public void LoadSettingsElement(XElement settings)
                {
                    if (settings == null)
                        return;

                    // Any text other than "0" counts as enabled, so "1", "2" or an empty string
                    // all enable the channel.
                    settings.Elements("Settings_En").Select(elem => ((string)elem) != "0").FillArray(ChannelsEnabled, true);
                    // A threshold text that is not in vswrAlarmValues gives IndexOf -1, which is
                    // mapped to index 0. For example, "150" gives 2, while "160" gives 0, the "0"
                    // entry.
                    settings.Elements("Settings_vswr").Select(elem => vswrAlarmValues.IndexOf((string)elem)).Select(index => index < 0 ? 0 : index).FillArray(VSWRAlarmValueIndexes, 0);
                    // Text that does not parse as an invariant-culture integer becomes 0.
                    settings.Elements("Settings_FWD").Select(elem => ((string)elem).TryParseInt(NumberStyles.Integer, CultureInfo.InvariantCulture) ?? 0).FillArray(ForwardPowerAlarms, 0);
                    // Text that does not parse as an integer becomes 100. This value is the
                    // forward full-scale and, divided by ten, the reflected full-scale.
                    settings.Elements("Settings_Sensor_Power").Select(elem => ((string)elem).TryParseInt(NumberStyles.Integer, CultureInfo.InvariantCulture) ?? 100).FillArray(MaxPowerValues, 100);
                    settings.Elements("Settings_PTT").Select(elem => ((string)elem) != "0").FillArray(UsingPushToTalk, false);

                    settings.Elements("Settings_User_En").Select(elem => ((string)elem) != "0").FillArray(UserInputsEnabled, false);
                    settings.Elements("Settings_User_Normally").Select(elem => ((string)elem) != "0").FillArray(UserInputsNormallyOpen, false);

                    // The default-label lambda gets the position i, so the label text comes from
                    // that index.
                    settings.Elements("Settings_Channel_Label").Select(elem => (string)elem).FillArray(ChannelLabels, i => "Channel " + i.ToString(CultureInfo.InvariantCulture));
                    settings.Elements("Settings_User_Label").Select(elem => (string)elem).FillArray(UserInputLabels, i => "User Input " + i.ToString(CultureInfo.InvariantCulture));

                    // Falls back to "Site Title" only when the Settings_Site_Title element is
                    // missing.
                    SiteTitle = (string)settings.Element("Settings_Site_Title") ?? "Site Title";
                }

                /// <summary>
                /// Writes the settings as one flat comma-separated list of key,value items with
                /// one-based numbering. A disabled channel, or a channel without push-to-talk, adds
                /// a bare flag key with no value. For example, one enabled push-to-talk channel
                /// with VSWR index 1, FWD 50, power 100, label "A" and title "S" gives
                /// "alarm1_vswr,125,alarm1_frwd,50,ch1_sensePower,100,channel_1,A,site_title,S,".
                /// </summary>
                public string ToSubmitBody()
                {
                    var builder = new StringBuilder();
                    for (int i = 0; i < ChannelsEnabled.Length; i++)
                    {
                        var channelOneBased = (i + 1).ToString(CultureInfo.InvariantCulture);
                        if (ChannelsEnabled[i] == false)
                            builder.Append("ch_en" + channelOneBased + ",");

                        // Turns the stored index back into the threshold text. Any index outside
                        // the five entries throws here.
                        builder.Append("alarm" + channelOneBased + "_vswr," + vswrAlarmValues[VSWRAlarmValueIndexes[i]] + ",");
                        builder.Append("alarm" + channelOneBased + "_frwd," + ForwardPowerAlarms[i].ToString(CultureInfo.InvariantCulture) + ",");
                        builder.Append("ch" + channelOneBased + "_sensePower," + MaxPowerValues[i].ToString(CultureInfo.InvariantCulture) + ",");
                        builder.Append("channel_" + channelOneBased + "," + ChannelLabels[i] + ",");
                        if (UsingPushToTalk[i] == false)
                            builder.Append("ptt" + channelOneBased + ",");
                    }

                    for (int i = 0; i < UserInputsEnabled.Length; i++)
                    {
                        var userOneBased = (i + 1).ToString(CultureInfo.InvariantCulture);
                        if (UserInputsEnabled[i] == false)
                            builder.Append("contact_enable_" + userOneBased + ",");
                        // Sends normally-open as "1" and otherwise "0", the opposite of how
                        // Settings_User_Normally is parsed, where any text but "0" counts as true.
                        builder.Append("user_" + userOneBased + "," + (UserInputsNormallyOpen[i] ? "1" : "0") + ",");
                        builder.Append("contact_" + userOneBased + "," + UserInputLabels[i] + ",");
                    }

                    builder.Append("site_title," + SiteTitle + ",");

                    return builder.ToString();
                }
            }

            /// <summary>
            /// Holds the shared logic for numeric readings: a subclass supplies the XML tag names,
            /// its full-scale value and how to build its Reading, and this base class does the
            /// lookup and alarm check.
            /// </summary>
            private abstract class DoubleReadingBase : ReadingInfo
            {
                protected readonly SensorCPM parent;
                protected readonly int index;

                private bool isEnabled;
                private Reading.DoubleReading reading;

                public DoubleReadingBase(SensorCPM parent, int index)
                {
                    this.parent = parent;
                    this.index = index;
                }

                /// <summary>
                /// Sealed so the enabled flag and the descriptor are always refreshed together.
                /// Until this runs, reading is null and IsEnabled is false.
                /// </summary>
                public sealed override void UpdateReading()
                {
                    isEnabled = CheckIsEnabled();
                    reading = CreateReading();
                }

                public override bool IsEnabled => isEnabled;
                public override Reading Reading => reading;

                /// <summary>
                /// Takes the index-th element with TagName, so channel n reads the n-th
                /// Forward/Reverse/VSWR element. A missing element, or text that TryParseDouble
                /// gives no value for, becomes NaN instead of failing.
                /// </summary>
                public sealed override ReadingResult FindResult(XElement inputData, DateTime timestamp)
                {
                    var valueString = (string)inputData.Elements(TagName).Skip(index).FirstOrDefault();
                    var value = valueString == null ? (double?)null : valueString.TryParseDouble();
                    var readingValue = value ?? double.NaN;

                    var readingStatus = ReadingStatus.Normal;
                    // The alarm flag is taken by the same position from AlarmTagName. A missing
                    // element or 0 means Normal, and any other integer means Alarm. When
                    // AlarmTagName is null, Elements returns an empty sequence, so the status
                    // stays Normal.
                    int? alarmIndicator = (int?)inputData.Elements(AlarmTagName).Skip(index).FirstOrDefault();
                    if (alarmIndicator != null && alarmIndicator != 0)
                        readingStatus = ReadingStatus.Alarm;

                    // Passes the cached reading descriptor, so UpdateReading must already have
                    // run.
                    return new ReadingResult.DoubleResult(reading, readingValue, MaxValue, timestamp, readingStatus);
                }

                protected abstract string TagName { get; }
                protected abstract string AlarmTagName { get; }
                protected abstract bool CheckIsEnabled();
                protected abstract Reading.DoubleReading CreateReading();
                protected abstract double MaxValue { get; }
            }

            private sealed class ForwardPowerReading : DoubleReadingBase
            {
                public ForwardPowerReading(SensorCPM parent, int index) : base(parent, index)
                {
                }

                protected override string TagName => "Forward";
                protected override string AlarmTagName => "FWD_Alarms";

                /// <summary>
                /// Full scale is the channel's Settings_Sensor_Power value, 100 by default.
                /// </summary>
                protected override double MaxValue => parent.cpmSettings.MaxPowerValues[index];

                protected override bool CheckIsEnabled() => parent.cpmSettings.ChannelsEnabled[index];
                /// <summary>
                /// The ID gets the one-based channel number appended, so channel index 0 gets the
                /// ForwardAveragePower ID followed by "1". The display name starts with the channel
                /// label.
                /// </summary>
                protected override Reading.DoubleReading CreateReading() => new Reading.DoubleReading(
                    new ReadingID(ReadingIDs.ForwardAveragePower.ID + (index + 1).ToString()),
                    parent.cpmSettings.ChannelLabels[index] + " " + ReadingNames.ForwardAveragePower,
                    UnitKind.Power.Watts);
            }

            private sealed class ReflectedPowerReading : DoubleReadingBase
            {
                public ReflectedPowerReading(SensorCPM parent, int index) : base(parent, index)
                {
                }

                protected override string TagName => "Reverse";
                /// <summary>
                /// Null means no alarm elements are looked up, so reflected power never reports
                /// Alarm.
                /// </summary>
                protected override string AlarmTagName => null;

                // The maximum reflected power is (max wattage) / 10
                protected override double MaxValue => parent.cpmSettings.MaxPowerValues[index] / 10d;

                protected override bool CheckIsEnabled() => parent.cpmSettings.ChannelsEnabled[index];
                protected override Reading.DoubleReading CreateReading() => new Reading.DoubleReading(
                    new ReadingID(ReadingIDs.ReflectedAveragePower.ID + (index + 1).ToString()),
                    parent.cpmSettings.ChannelLabels[index] + " " + ReadingNames.ReflectedAveragePower,
                    UnitKind.Power.Watts);
            }

            private sealed class VSWRReading : DoubleReadingBase
            {
                public VSWRReading(SensorCPM parent, int index) : base(parent, index)
                {
                }

                protected override string TagName => "VSWR";
                protected override string AlarmTagName => "VSWR_Alarms";

                /// <summary>
                /// Computed once per instance by converting a reflection coefficient of 1 into VSWR
                /// units. Unlike the power readings, it does not depend on settings.
                /// </summary>
                protected override double MaxValue { get; } = UnitKind.Match.ReflectionCoefficient.ConvertTo(1d, UnitKind.Match.VSWR);

                protected override bool CheckIsEnabled() => parent.cpmSettings.ChannelsEnabled[index];
                protected override Reading.DoubleReading CreateReading() => new Reading.DoubleReading(
                    new ReadingID(ReadingIDs.Match.ID + (index + 1).ToString()),
                    parent.cpmSettings.ChannelLabels[index] + " " + ReadingNames.Match,
                    UnitKind.Match.VSWR);
            }

            /// <summary>
            /// Used for channels marked non-directional. It reads the same Forward and FWD_Alarms
            /// elements as ForwardPowerReading but reports them under the AveragePower ID and name.
            /// </summary>
            private sealed class NonDirectionalPowerReading : DoubleReadingBase
            {
                public NonDirectionalPowerReading(SensorCPM parent, int index) : base(parent, index)
                {
                }

                protected override string TagName => "Forward";
                protected override string AlarmTagName => "FWD_Alarms";

                protected override double MaxValue => parent.cpmSettings.MaxPowerValues[index];

                protected override bool CheckIsEnabled() => parent.cpmSettings.ChannelsEnabled[index];
                protected override Reading.DoubleReading CreateReading() => new Reading.DoubleReading(
                    new ReadingID(ReadingIDs.AveragePower.ID + (index + 1).ToString()),
                    parent.cpmSettings.ChannelLabels[index] + " " + ReadingNames.AveragePower,
                    UnitKind.Power.Watts);
            }

            /// <summary>
            /// Reports a contact input as text: "alarmed" or "OK" followed by the configured
            /// normal-state wording in parentheses.
            /// </summary>
            private sealed class UserReading : ReadingInfo
            {
                private readonly SensorCPM parent;
                private readonly int index;

                private bool isEnabled;
                private Reading.StringReading reading;

                public UserReading(SensorCPM parent, int index)
                {
                    this.parent = parent;
                    this.index = index;
                }

                public override void UpdateReading()
                {
                    // Enablement and the label come from the user-input settings at this index.
                    // The ID uses the one-based input number, so index 2 gets UserInput followed
                    // by "3".
                    isEnabled = parent.cpmSettings.UserInputsEnabled[index];
                    reading = new Reading.StringReading(new ReadingID(ReadingIDs.UserInput.ID + (index + 1).ToString()), parent.cpmSettings.UserInputLabels[index]);
                }

                public override bool IsEnabled => isEnabled;
                public override Reading Reading => reading;

                public override ReadingResult FindResult(XElement inputData, DateTime timestamp)
                {
                    var normalStateText = parent.cpmSettings.UserInputsNormallyOpen[index] ? Properties.Resources.CPM_UserInput_NormallyClosed :
                                                                                              Properties.Resources.CPM_UserInput_NormallyOpen;
                    string status;
                    ReadingStatus readingStatus;
                    // A missing User_Input element at this index counts as 0, so it reports OK
                    // rather than failing.
                    if (((int?)inputData.Elements("User_Input").Skip(index).FirstOrDefault()).GetValueOrDefault() != 0)
                    {
                        status = Properties.Resources.AlarmMessage_Alarmed;
                        readingStatus = ReadingStatus.Alarm;
                    }
                    else
                    {
                        status = Properties.Resources.AlarmMessage_OK;
                        readingStatus = ReadingStatus.Normal;
                    }

                    return new ReadingResult.StringResult(reading, status + " (" + normalStateText + ")", timestamp, readingStatus);
                }
            }

            /// <summary>
            /// Builds the sensor from the identification XML. The counts come from the data
            /// element, and the settings are then loaded into arrays of exactly those sizes.
            /// </summary>
            public SensorCPM(SensorStream.HTTPSensorStream stream, XElement identificationInfo)
            {
                this.stream = stream;
                this.identificationInfo = identificationInfo;

                offsetConfig = new OffsetConfig(this);
                smoothingConfig = new SmoothingConfig(this);

                var settingsElement = identificationInfo.Element("settings");
                var dataElement = identificationInfo.Element("data");

                // Serial and firmware fall back to resource strings when their elements are
                // missing.
                Serial = (string)dataElement.Element("serial") ?? Properties.Resources.SerialUnknown;
                FirmwareVersion = (string)settingsElement.Element("Settings_Firmware_Rev") ?? Properties.Resources.FirmwareVersionUnknown;

                // One Directional element per channel is expected, in channel order. An empty list
                // is used when there is none.
                var dataDirectionalInfo = dataElement?.Elements("Directional")?.ToList() ?? new List<XElement>();
                // Uses the explicit XElement-to-int conversion, so a Channels element that is
                // missing or not an integer throws here and CreateSensor fails.
                var dataChannelCount = (int)dataElement.Element("Channels");
                // The number of User_Input elements in the snapshot sets how many user inputs
                // exist.
                var dataUserCount = dataElement?.Elements("User_Input")?.ToList()?.Count ?? 0;

                cpmSettings = new CPMSettings(dataChannelCount, dataUserCount);
                // Loaded before any ReadingInfo is built, because UpdateReading and MaxValue index
                // into these arrays.
                cpmSettings.LoadSettingsElement(settingsElement);

                var newReadingInfos = new List<ReadingInfo>();
                for (int i = 0; i < dataChannelCount; i++)
                {
                    // A channel is non-directional only when its Directional element exists and is
                    // empty or parses to 0. Channels beyond the end of the Directional list get
                    // the three directional readings. For example, Channels=2 with Directional
                    // values 1 and 0, plus three User_Input elements, gives Forward0, Reflected0,
                    // VSWR0, NonDirectional1, User0, User1 and User2.
                    if (i < dataDirectionalInfo.Count && (string.IsNullOrEmpty((string)dataDirectionalInfo[i]) || ((int?)dataDirectionalInfo[i]).GetValueOrDefault() == 0))
                    {
                        newReadingInfos.Add(new NonDirectionalPowerReading(this, i));
                    }
                    else
                    {
                        newReadingInfos.Add(new ForwardPowerReading(this, i));
                        newReadingInfos.Add(new ReflectedPowerReading(this, i));
                        newReadingInfos.Add(new VSWRReading(this, i));
                    }
                }

                for (int i = 0; i < dataUserCount; i++)
                    newReadingInfos.Add(new UserReading(this, i));

                // The order of this list sets the order of the results returned by ReadValues.
                readingInfos = newReadingInfos.AsReadOnly();

                // Only the offset is exposed for editing. The smoothing config exists but is not
                // in this list.
                GlobalConfigs = new IEditableConfig[] { offsetConfig }.AsReadOnly();

                // Must come after readingInfos is assigned, because CreateMode iterates it.
                currentMode = CreateMode();
            }

            #region Sensor

            public override string Model => "CPM";
            public override ModelFamily ModelFamily { get; } = new ModelFamily("CPM");
            public override string Serial { get; }
            public override string FirmwareVersion { get; }

            public override double OffsetSettingValue => (double)offsetConfig.ConfigValueInternal;
            /// <summary>
            /// Parses the chosen choice's Name with int.Parse, which relies on every Name being an
            /// integer.
            /// </summary>
            public override int SmoothingSettingValue => int.Parse(smoothingConfig.Value.Name);
            public override bool DataReady { get; set; }
            public override SensorStream Stream => stream;

            public override SensorMode CurrentMode => currentMode;

            /// <summary>
            /// A new single-entry list is built on each access, and it always contains the one
            /// mode.
            /// </summary>
            public override IReadOnlyList<SensorMode> Modes => new[] { CurrentMode }.AsReadOnly();

            /// <summary>
            /// Does nothing, because the sensor has only one mode.
            /// </summary>
            public override Task SetCurrentMode(SensorMode mode)
            {
                return Task.FromResult(0);
            }

            public override IReadOnlyList<IEditableConfig> GlobalConfigs { get; }

            public override IReadOnlyList<IEditableConfig> GlobalConfigsPnP { get; } = new IEditableConfig[0];
            public override IReadOnlyList<IDeviceFunction> GlobalDeviceFunctions { get; } = new IDeviceFunction[0];

            /// <summary>
            /// Runs the request, parse and result extraction under Lock, so reads and locked config
            /// access on this sensor do not overlap. Every result in one call shares the same local
            /// timestamp.
            /// </summary>
            public override async Task<IReadOnlyList<ReadingResult>> ReadValues()
            {
                try
                {
                    XDocument responseDocument;
                    using (await Lock.LockAsync())
                    {
                        // Uses "inputs" without the extra argument used during creation.
                        var response = await stream.GET("inputs");
                        responseDocument = XDocument.Parse(response);
                        var timestamp = DateTime.Now;

                        var dataElement = responseDocument.Root.Element("data");
                        // A response without a data element is rejected before any reading is
                        // looked up.
                        if (dataElement == null)
                            throw new InvalidSensorDataException("Invalid Data from sensor");

                        // Filters on the enabled flags cached at construction, so settings changed
                        // on the device afterwards do not change which readings are reported.
                        return readingInfos.Where(readingInfo => readingInfo.IsEnabled)
                                           .Select(readingInfo => readingInfo.FindResult(dataElement, timestamp)).ToList().AsReadOnly();
                    }
                }
                catch (InvalidSensorDataException)
                {
                    // Lets the sensor's own exception pass through without being wrapped again.
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other failure, such as a network, XML or lookup error, is wrapped as
                    // InvalidSensorDataException with the original kept as the inner exception.
                    throw new InvalidSensorDataException("Invalid Data from sensor", ex);
                }
            }

            /// <summary>
            /// Refreshes every ReadingInfo's cached state, then builds the only mode from the
            /// enabled readings' descriptors. It has no configs or functions of its own.
            /// </summary>
            private SensorMode CreateMode()
            {
                foreach (var reading in readingInfos)
                    reading.UpdateReading();

                return new SensorMode(
                    ModeIDs.AveragePower,
                    ModeNames.AveragePower,
                    readingInfos.Where(reading => reading.IsEnabled).Select(reading => reading.Reading).ToList().AsReadOnly(),
                    new IEditableConfig[0],
                    new IDeviceFunction[0]);
            }

            #endregion Sensor
        }
    }
}
