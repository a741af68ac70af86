/*
 * Declares the models behind the editing dialogs. Each one extends IEditorModel, so a view binds
 * to its properties, follows change notifications and enables OK from IsValid. Typed inputs are
 * exposed as strings, so parsing and checking stay in the model and show up through IsValid. Each
 * choice is a list of display names paired with a settable selected index.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace BrilaNo.UIModel
{
    /// <summary>
    /// A dialog's model: the view shows Title and enables its OK button while IsValid.
    /// </summary>
    public interface IEditorModel : INotifyPropertyChanged
    {
        string Title { get; }

        bool IsValid { get; }
    }

    public interface IPropertyEditorModel : IEditorModel
    {
        /// <summary>
        /// The list itself is read-only, so a dialog edits only each entry's Value.
        /// </summary>
        IReadOnlyList<IPropertyEditorPropertyModel> Properties { get; }
    }

    public interface IPropertyEditorPropertyModel
    {
        string Name { get; }

        string Value { get; set; }
    }

    public interface INumericValueEditorModel : IEditorModel
    {
        string Description { get; }

        string NumericValue { get; set; }

        bool UnitsVisible { get; }

        IReadOnlyList<string> UnitNames { get; }

        /// <summary>
        /// Pairs with UnitNames, the names the view offers for the entered number.
        /// </summary>
        int SelectedUnitIndex { get; set; }
    }

    public interface IStringValueEditorModel : IEditorModel
    {
        string Description { get; }

        string Value { get; set; }
    }

    public interface IUnitSelectionEditorModel : IEditorModel
    {
        bool IsDefault { get; set; }

        IReadOnlyList<string> ReadingSelectionNames { get; }

        int ReadingSelectionSelectedIndex { get; set; }
    }

    public interface IScaleEditorModel : IEditorModel
    {
        IReadOnlyList<string> ScaleModeNames { get; }

        int SelectedScaleModeIndex { get; set; }

        /// <summary>
        /// Read-only, so the model alone decides when the custom min, max and unit fields can be
        /// edited.
        /// </summary>
        bool CustomValueEnabled { get; }

        string CustomValueMaxNumber { get; set; }

        string CustomValueMinNumber { get; set; }

        IReadOnlyList<string> CustomValueUnitNames { get; }

        int SelectedCustomValueUnitIndex { get; set; }
    }

    /// <summary>
    /// Logging options: an interval group and a condition group, each switched on by its
    /// Selected flag.
    /// </summary>
    public interface ILoggingOptionsEditorModel : IEditorModel
    {
        bool LoggingIntervalSelected { get; set; }

        /// <summary>
        /// Read-only, like LoggingConditionGroupEnabled. The model decides when the interval fields
        /// can be used, and the view only reflects it.
        /// </summary>
        bool LoggingIntervalGroupEnabled { get; }

        string LoggingIntervalValue { get; set; }

        IReadOnlyList<string> LoggingIntervalValueUnits { get; }

        int LoggingIntervalValueUnitSelectedIndex { get; set; }

        bool LoggingConditionSelected { get; set; }

        bool LoggingConditionGroupEnabled { get; }

        IReadOnlyList<string> LoggingConditionReadings { get; }

        /// <summary>
        /// Pairs with LoggingConditionReadings. Comparison and unit choices follow the same
        /// name-list and index pattern.
        /// </summary>
        int LoggingConditionReadingSelectedIndex { get; set; }

        IReadOnlyList<string> LoggingConditionComparisons { get; }

        int LoggingConditionComparisonSelectedIndex { get; set; }

        string LoggingConditionValue { get; set; }

        IReadOnlyList<string> LoggingConditionValueUnits { get; }

        int LoggingConditionValueUnitSelectedIndex { get; set; }
    }

    public interface ISavePresetHandlerModel : IEditorModel
    {
        bool IsDefaultPreset { get; set; }

        /// <summary>
        /// Read-only, so the model decides whether the name can be typed.
        /// </summary>
        bool PresetNameEnabled { get; }

        string PresetName { get; set; }
    }

    public interface IGraphCreatorModel : IEditorModel
    {
        string GraphName { get; set; }

        IReadOnlyList<string> ReadingNames { get; }

        /// <summary>
        /// Pairs with ReadingNames, the list of readings the new graph can show.
        /// </summary>
        int SelectedReadingIndex { get; set; }
    }
}
