using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Calrira.Utilities;

namespace BrilaNo.UIModel
{
    /// <summary>
    /// What every screen offers the model: messages, progress while a task runs, and a plain
    /// choice list. The front end implements it on its windows or fragments.
    /// </summary>
    public interface IView
    {
        Task ShowErrorMessage(string message);

        /// <summary>
        /// Shows the message while the task runs and hides it when the task ends, whether it
        /// succeeds or throws.
        /// </summary>
        Task ShowTaskMessage(Func<Task> task, string message);

        Task<T> ShowTaskMessage<T>(Func<Task<T>> task, string message);

        /// <summary>
        /// None when the dialog is cancelled.
        /// </summary>
        Task<Option<TChoice>> ShowChoiceDialog<TChoice>(string title, IReadOnlyList<TChoice> choices, INameSelector<TChoice> nameSelector);
    }

    /// <summary>
    /// The list of sensors and connections.
    /// </summary>
    public interface IDeviceListView<in TSensorModel> : IView
        where TSensorModel : ISensorModel
    {
        /// <summary>
        /// True when the user confirmed the edit.
        /// </summary>
        Task<bool> EditProperties(IPropertyEditorModel model);

        void OpenSensorView(TSensorModel sensor);
    }

    /// <summary>
    /// The list of stored sessions and presets.
    /// </summary>
    public interface ISessionListView<TSensorModel> : IView
        where TSensorModel : ISensorModel
    {
        /// <summary>
        /// The view asks where to write and then calls <see cref="ISessionModel.WriteToStream"/>.
        /// </summary>
        Task ExportSession(ISessionModel session);

        /// <summary>
        /// The view picks the files and hands each one to <see cref="ISessionListModel{TSensorModel}.ImportSession"/>.
        /// </summary>
        Task ImportSessions(ISessionListModel<TSensorModel> sessionList);

        Task<bool> ShowSavePresetHandler(ISavePresetHandlerModel model);

        /// <summary>
        /// Opens the sensor screen for a session edited without its sensor.
        /// </summary>
        void OpenSensorView(TSensorModel sensor);
    }

    /// <summary>
    /// The screen of one sensor: readings, configurations, actions and graphs.
    /// </summary>
    public interface ISensorView : IView
    {
        /// <summary>
        /// Like ShowChoiceDialog, with the choice at defaultIndex selected first.
        /// </summary>
        Task<Option<TChoice>> ShowChoiceSelectionDialog<TChoice>(string title, IReadOnlyList<TChoice> choices, int defaultIndex, INameSelector<TChoice> nameSelector);

        /// <summary>
        /// Each choice comes with whether it starts checked; the result holds the checked ones, or
        /// None when cancelled.
        /// </summary>
        Task<Option<IReadOnlyList<TChoice>>> ShowMultipleChoiceSelector<TChoice>(string title, IReadOnlyList<Tuple<TChoice, bool>> choices, INameSelector<TChoice> nameSelector);

        Task<bool> ShowNumericValueEditor(INumericValueEditorModel model);

        Task<bool> ShowStringValueEditor(IStringValueEditorModel model);

        Task<UnitSelectionResult> ShowUnitSelectionEditor(IUnitSelectionEditorModel model);

        Task<bool> ShowScaleEditor(IScaleEditorModel model);

        Task<bool> ShowGraphCreatorDialog(IGraphCreatorModel model);

        /// <summary>
        /// The logging options dialog, with the texts of its two buttons.
        /// </summary>
        Task<bool> ShowModalDialog(ILoggingOptionsEditorModel model, string okText, string cancelText);

        Task ShowModalMessage(string title, string message);

        /// <summary>
        /// True when the user confirmed.
        /// </summary>
        Task<bool> ShowConfirmationDialog(string title, string message);

        void ShareText(string title, string text);
    }

    /// <summary>
    /// How the unit selection dialog was closed.
    /// </summary>
    public enum UnitSelectionResult
    {
        Canceled,
        SettingUpdatedForThisReading,
        SettingUpdatedForAll,
    }
}
