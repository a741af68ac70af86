using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using Calrira.Utilities;

namespace BrilaNo.UIModel
{
    /// <summary>
    /// The model of one sensor screen. Each front end extends it with what its screens bind to.
    /// </summary>
    public interface ISensorModel
    {
        IReadOnlyList<IReadingDataModel> Readings { get; }

        IReadOnlyList<IConfigModel> Configurations { get; }

        /// <summary>
        /// Called when the screen closes for good: an offline edit's placeholder sensor is
        /// disposed, which ends its readings and frees its session. A connected sensor is left as
        /// it is.
        /// </summary>
        void ScreenClosed();
    }

    /// <summary>
    /// The application-wide model, without the sensor model type.
    /// </summary>
    public interface IContextModelBase : INotifyPropertyChanged, IDisposable
    {
        int NumSensorsLogging { get; }

        void StopUpdates();
    }

    /// <summary>
    /// The root a front end starts from: the device list and the session list.
    /// </summary>
    public interface IContextModel<TSensorModel> : IContextModelBase
        where TSensorModel : ISensorModel
    {
        IDeviceListModel<TSensorModel> DeviceList { get; }

        ISessionListModel<TSensorModel> SessionList { get; }
    }

    public interface IDeviceListModel<TSensorModel>
        where TSensorModel : ISensorModel
    {
        ObservableCollection<ListGroup<IDeviceListView<TSensorModel>>> Entries { get; }

        IUIAction<IDeviceListView<TSensorModel>> AddNewConnectionAction { get; }

        IUIAction<IDeviceListView<TSensorModel>> NetworkScanAction { get; }
    }

    public interface ISessionListModel<TSensorModel>
        where TSensorModel : ISensorModel
    {
        ObservableCollection<ListGroup<ISessionListView<TSensorModel>>> Entries { get; }

        IUIAction<ISessionListView<TSensorModel>> ImportSessionsAction { get; }

        /// <summary>
        /// Reads one session file; a session whose sensor is in use is refused.
        /// </summary>
        Task ImportSession(Stream stream);
    }

    /// <summary>
    /// A stored session, as the views see it for export.
    /// </summary>
    public interface ISessionModel
    {
        bool IsNewSession { get; }

        bool HasFullMetadata();

        bool SessionInUse();

        string CreateFileName(ISessionFileNameCreator creator);

        Task WriteToStream(Stream stream);
    }

    /// <summary>
    /// What identifies a stored session within its model family.
    /// </summary>
    public interface ISessionLookup
    {
        string ModelFamily { get; }

        string Description { get; }
    }

    /// <summary>
    /// Supplied by the view to name exported session files.
    /// </summary>
    public interface ISessionFileNameCreator
    {
        string SpecificSensorName(string modelFamily, string model, string serial);

        string PresetName(string modelFamily, string name);

        string DefaultPresetName(string modelFamily);
    }

    public interface IReadingModel
    {
        string Name { get; }

        IReadOnlyList<IReadingActionModel> Actions { get; }
    }

    public interface IReadingActionModel
    {
        string Name { get; }

        Task Run(ISensorView view);
    }

    /// <summary>
    /// The shown value of one reading.
    /// </summary>
    public interface IReadingDataModel : INotifyPropertyChanged
    {
        IReadingModel Reading { get; }

        string ResultDisplay { get; }

        StatusModel ReadingStatus { get; }

        /// <summary>
        /// None for readings with no bar meter, such as strings and arrays.
        /// </summary>
        Option<ReadingDataRange> DataRange { get; }
    }

    /// <summary>
    /// The status colour of a reading or sensor; it follows Calrira.SensorLibrary.ReadingStatus.
    /// </summary>
    public enum StatusModel
    {
        Normal,
        Warning,
        Critical,
    }

    /// <summary>
    /// The bar meter of a reading: its formatted limits, and the value as a 0..1 fraction between
    /// them.
    /// </summary>
    public struct ReadingDataRange
    {
        public ReadingDataRange(string min, string max, double value)
        {
            Min = min;
            Max = max;
            Value = value;
        }

        public string Min { get; }

        public string Max { get; }

        public double Value { get; }
    }

    public interface IConfigModel : INotifyPropertyChanged
    {
        string Name { get; }

        string DisplayValue { get; }

        Task EditConfig(ISensorView view);
    }

    /// <summary>
    /// A device function offered as an action.
    /// </summary>
    public interface ISensorActionModel
    {
        string Name { get; }

        Task Run(ISensorView view);
    }

    /// <summary>
    /// One measurement mode of a sensor; IsSelected marks the current one.
    /// </summary>
    public interface ISensorModeModel : INotifyPropertyChanged
    {
        string Name { get; }

        bool IsSelected { get; }

        Task SwitchTo(ISensorView view);
    }

    public interface IReadingTableModel : INotifyPropertyChanged
    {
        IReadOnlyList<IReadingTableData> Tables { get; }
    }

    /// <summary>
    /// One grid of readings; a cell may be null where no reading falls.
    /// </summary>
    public interface IReadingTableData
    {
        int ColumnCount { get; }

        int RowCount { get; }

        string ColumnTitleAt(int column);

        string RowTitleAt(int row);

        IReadingDataModel ReadingDataAt(int row, int column);
    }
}
