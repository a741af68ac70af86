/*
 * Shows each dialog fragment and returns a task tied to a TaskCompletionSource that only that
 * fragment receives. The caller's await therefore completes only when the dialog sets a result on
 * it. Each method returns right after Show, without waiting for the user. The dialog types differ
 * only in their models and in what the result carries: a chosen item, a list of items, a bool, a
 * string or a UnitSelectionResult. Some dialogs get a fixed tag so FindFragmentByTag can locate
 * them, and others are shown with a null tag.
 */
using Android.App;
using BrilaNo.AndroidApp.Dialogs;
using BrilaNo.UIModel;
using Calrira.Utilities;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BrilaNo.AndroidApp
{
    static class CommonDialogHelper
    {
        /// <summary>
        /// nameSelector turns each choice into its displayed label. The choices list is passed to
        /// the dialog as is, not copied here.
        /// </summary>
        public static Task<Option<TChoice>> ShowChoiceDialog<TChoice>(FragmentManager fragmentManager, string title, IReadOnlyList<TChoice> choices, Func<TChoice, string> nameSelector)
        {
            var tcs = new TaskCompletionSource<Option<TChoice>>();
            var dialog = new ChoiceDialog<TChoice>(title, choices, nameSelector, tcs);
            dialog.Show(fragmentManager, "choice_dialog");
            return tcs.Task;
        }

        /// <summary>
        /// defaultChoiceIndex is passed through unchanged, so it must index into choices. Any range
        /// check is left to ChoiceSelectionDialog.
        /// </summary>
        public static Task<Option<TChoice>> ShowChoiceSelectionDialog<TChoice>(FragmentManager fragmentManager, string title, IReadOnlyList<TChoice> choices, int defaultChoiceIndex, Func<TChoice, string> nameSelector)
        {
            var tcs = new TaskCompletionSource<Option<TChoice>>();
            var dialog = new ChoiceSelectionDialog<TChoice>(title, choices, defaultChoiceIndex, nameSelector, tcs);
            dialog.Show(fragmentManager, "choice_sel_dialog");
            return tcs.Task;
        }

        /// <summary>
        /// Each choice is paired with a bool flag for the dialog. The result carries a list of
        /// TChoice, and this overload takes an INameSelector instead of a Func.
        /// </summary>
        public static Task<Option<IReadOnlyList<TChoice>>> ShowMultipleChoiceSelectionDialog<TChoice>(FragmentManager fragmentManager, string title, IReadOnlyList<Tuple<TChoice, bool>> choices, INameSelector<TChoice> nameSelector)
        {
            var tcs = new TaskCompletionSource<Option<IReadOnlyList<TChoice>>>();
            var dialog = new MultipleChoiceSelectionDialog<TChoice>(title, choices, nameSelector, tcs);
            dialog.Show(fragmentManager, null);
            return tcs.Task;
        }

        /// <summary>
        /// The bool result comes from PropertyEditDialogFragment. The edit itself is applied
        /// through the model the dialog was given.
        /// </summary>
        public static Task<bool> ShowPropertyEditDialog(FragmentManager fragmentManager, IPropertyEditorModel model)
        {
            var tcs = new TaskCompletionSource<bool>();
            var dialog = new PropertyEditDialogFragment(model, tcs);
            dialog.Show(fragmentManager, null);
            return tcs.Task;
        }

        public static Task<bool> ShowNumericValueEditor(FragmentManager fragmentManager, INumericValueEditorModel model)
        {
            var tcs = new TaskCompletionSource<bool>();
            var dialog = new NumericValueEditDialogFragment(model, tcs);
            dialog.Show(fragmentManager, "numeric_value_editor_dialog");
            return tcs.Task;
        }

        public static Task<bool> ShowStringValueEditor(FragmentManager fragmentManager, IStringValueEditorModel model)
        {
            var tcs = new TaskCompletionSource<bool>();
            var dialog = new StringValueEditDialogFragment(model, tcs);
            dialog.Show(fragmentManager, null);
            return tcs.Task;
        }

        public static Task<bool> ShowConfirmationDialog(FragmentManager fragmentManager, string title, string message)
        {
            var tcs = new TaskCompletionSource<bool>();
            var dialog = new ConfirmationDialogFragment(title, message, tcs);
            dialog.Show(fragmentManager, "confirmation_dialog");
            return tcs.Task;
        }

        /// <summary>
        /// A TaskCompletionSource&lt;int&gt; is exposed as a plain Task, so callers can only await
        /// completion and never see the int.
        /// </summary>
        public static Task ShowMessageDialog(FragmentManager fragmentManager, string title, string message)
        {
            var tcs = new TaskCompletionSource<int>();
            var dialog = new MessageDialogFragment(title, message, tcs);
            dialog.Show(fragmentManager, "message_dialog");
            return tcs.Task;
        }

        public static Task<UnitSelectionResult> ShowUnitSelectionEditor(FragmentManager fragmentManager, IUnitSelectionEditorModel model)
        {
            var tcs = new TaskCompletionSource<UnitSelectionResult>();
            var dialog = new UnitSelectionEditorDialogFragment(model, tcs);
            dialog.Show(fragmentManager, null);
            return tcs.Task;
        }

        public static Task<bool> ShowScaleEditor(FragmentManager fragmentManager, IScaleEditorModel model)
        {
            var tcs = new TaskCompletionSource<bool>();
            var dialog = new ScaleEditorDialogFragment(model, tcs);
            dialog.Show(fragmentManager, null);
            return tcs.Task;
        }

        public static Task<bool> ShowGraphCreatorDialog(FragmentManager fragmentManager, IGraphCreatorModel model)
        {
            var tcs = new TaskCompletionSource<bool>();
            var dialog = new CreateGraphDialogFragment(model, tcs);
            dialog.Show(fragmentManager, null);
            return tcs.Task;
        }

        public static Task<bool> ShowLoggingOptionsEditorDialog(FragmentManager fragmentManager, ILoggingOptionsEditorModel model)
        {
            var tcs = new TaskCompletionSource<bool>();
            var dialog = new LoggingOptionsEditorDialogFragment(model, tcs);
            dialog.Show(fragmentManager, null);
            return tcs.Task;
        }

        /// <summary>
        /// The string result is whatever ExportSessionDialogFragment sets on the source, starting
        /// from the suggested filename.
        /// </summary>
        public static Task<string> ShowExportSessionDialog(FragmentManager fragmentManager, string filename)
        {
            var tcs = new TaskCompletionSource<string>();
            var dialog = new ExportSessionDialogFragment(filename, tcs);
            dialog.Show(fragmentManager, null);
            return tcs.Task;
        }

        public static Task<bool> ShowSavePresetDialog(FragmentManager fragmentManager, ISavePresetHandlerModel model)
        {
            var tcs = new TaskCompletionSource<bool>();
            var dialog = new SavePresetDialogFragment(model, tcs);
            dialog.Show(fragmentManager, null);
            return tcs.Task;
        }
    }
}
