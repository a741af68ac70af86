/*
 * Shows a dialog for editing logging options: an optional logging interval, a value plus a unit,
 * and an optional logging condition made of a reading, a comparison, a value and a unit. The views
 * and an ILoggingOptionsEditorModel are kept in two-way sync. OnCreateDialog finds the views,
 * fills the spinners and wires every view event to write the matching model property. OnStart
 * subscribes to PropertyChanged and pushes the whole model state into the views, and OnStop
 * unsubscribes. Each write-back compares view and model first, so echoes from the model do not
 * loop or disturb typing. OK, enabled only while model.IsValid holds, completes with true; Cancel
 * completes with false.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Widget;
using Android.Support.V4.App;
using BrilaNo.CommonResources.Properties;
using BrilaNo.UIModel;
using FragmentManager = Android.Support.V4.App.FragmentManager;

namespace BrilaNo.AndroidApp.Dialogs
{
    class LoggingOptionsEditorDialogFragment : AsyncDialogFragment<bool>
    {
        private readonly ILoggingOptionsEditorModel model;
        
        private CheckBox loggingIntervalCheckbox;
        private EditText loggingIntervalValue;
        private Spinner loggingIntervalValueUnit;
        private CheckBox loggingConditionCheckbox;
        private Spinner loggingConditionReading;
        private Spinner loggingConditionComparison;
        private EditText loggingConditionValue;
        private Spinner loggingConditionValueUnit;

        public LoggingOptionsEditorDialogFragment(
            ILoggingOptionsEditorModel model,
            TaskCompletionSource<bool> resultPromise)
            : base(resultPromise)
        {
            this.model = model;
        }

        public override Android.App.Dialog OnCreateDialog(Android.OS.Bundle savedInstanceState)
        {
            AlertDialog.Builder builder = new AlertDialog.Builder(Activity);
            View dialogView = Activity.LayoutInflater.Inflate(Resource.Layout.dialog_logging_options_editor, null);
            
            builder.SetTitle(model.Title);

            loggingIntervalCheckbox = dialogView.FindViewById<CheckBox>(Resource.Id.loggingIntervalCheckbox);
            loggingIntervalValue = dialogView.FindViewById<EditText>(Resource.Id.loggingIntervalValue);
            loggingIntervalValueUnit = dialogView.FindViewById<Spinner>(Resource.Id.loggingIntervalValueUnit);
            loggingConditionCheckbox = dialogView.FindViewById<CheckBox>(Resource.Id.loggingConditionCheckbox);
            loggingConditionReading = dialogView.FindViewById<Spinner>(Resource.Id.loggingConditionReading);
            loggingConditionComparison = dialogView.FindViewById<Spinner>(Resource.Id.loggingConditionComparison);
            loggingConditionValue = dialogView.FindViewById<EditText>(Resource.Id.loggingConditionValue);
            loggingConditionValueUnit = dialogView.FindViewById<Spinner>(Resource.Id.loggingConditionValueUnit);

            // The checkbox labels come from the shared resource strings rather than from the
            // layout.
            loggingIntervalCheckbox.Text = BrilaNo.CommonResources.Properties.Resources.LoggingInterval;
            loggingConditionCheckbox.Text = BrilaNo.CommonResources.Properties.Resources.LoggingCondition;

            // Each spinner gets its list from the model at creation time. Only the condition unit
            // list is rebuilt later, both in OnStart and on its change notification.
            loggingIntervalValueUnit.Adapter = new StringListAdapter(Activity, model.LoggingIntervalValueUnits);
            loggingConditionReading.Adapter = new StringListAdapter(Activity, model.LoggingConditionReadings);
            loggingConditionComparison.Adapter = new StringListAdapter(Activity, model.LoggingConditionComparisons);
            loggingConditionValueUnit.Adapter = new StringListAdapter(Activity, model.LoggingConditionValueUnits);

            // Each view event writes one model property. The model may then notify derived
            // changes, such as a group being enabled or IsValid, which Model_PropertyChanged
            // applies back to the views.
            loggingIntervalCheckbox.CheckedChange += delegate {
                this.model.LoggingIntervalSelected = loggingIntervalCheckbox.Checked;
            };
            // Fires on every edit and copies the full text. The equality check in the
            // LoggingIntervalValue case keeps the echoed notification from rewriting the field.
            loggingIntervalValue.TextChanged += delegate {
                this.model.LoggingIntervalValue = loggingIntervalValue.Text;
            };
            loggingIntervalValueUnit.ItemSelected += delegate(object sender, AdapterView.ItemSelectedEventArgs e) {
                this.model.LoggingIntervalValueUnitSelectedIndex = e.Position;
            };
            // -1 marks that no unit is selected; each NothingSelected handler below follows the
            // same rule.
            loggingIntervalValueUnit.NothingSelected += delegate {
                this.model.LoggingIntervalValueUnitSelectedIndex = -1;
            };

            loggingConditionCheckbox.CheckedChange += delegate {
                this.model.LoggingConditionSelected = loggingConditionCheckbox.Checked;
            };
            loggingConditionReading.ItemSelected += delegate(object sender, AdapterView.ItemSelectedEventArgs e) {
                this.model.LoggingConditionReadingSelectedIndex = e.Position;
            };
            loggingConditionReading.NothingSelected += delegate {
                this.model.LoggingConditionReadingSelectedIndex = -1;
            };
            loggingConditionComparison.ItemSelected += delegate(object sender, AdapterView.ItemSelectedEventArgs e) {
                this.model.LoggingConditionComparisonSelectedIndex = e.Position;
            };
            loggingConditionComparison.NothingSelected += delegate {
                this.model.LoggingConditionComparisonSelectedIndex = -1;
            };
            loggingConditionValue.TextChanged += delegate {
                this.model.LoggingConditionValue = loggingConditionValue.Text;
            };
            loggingConditionValueUnit.ItemSelected += delegate(object sender, AdapterView.ItemSelectedEventArgs e) {
                this.model.LoggingConditionValueUnitSelectedIndex = e.Position;
            };
            loggingConditionValueUnit.NothingSelected += delegate {
                this.model.LoggingConditionValueUnitSelectedIndex = -1;
            };

            builder.SetView(dialogView);

            builder.SetPositiveButton(Android.Resource.String.Ok, (sender, e) => { CompleteDialog(true); });
            builder.SetNegativeButton(Android.Resource.String.Cancel, (sender, e) => { CompleteDialog(false); });

            return builder.Create();
        }

        /// <summary>
        /// The view references are cleared because the view hierarchy is gone; OnCreateDialog looks
        /// them up again for a new one.
        /// </summary>
        public override void OnDestroyView()
        {
            base.OnDestroyView();
            
            loggingIntervalCheckbox = null;
            loggingIntervalValue = null;
            loggingIntervalValueUnit = null;
            loggingConditionCheckbox = null;
            loggingConditionReading = null;
            loggingConditionComparison = null;
            loggingConditionValue = null;
            loggingConditionValueUnit = null;
        }

        public override void OnStart()
        {
            base.OnStart();
            
            // Subscribed before the views are synced. Writes made during the sync fire view events
            // into the model, and any echoed notifications stop at the equality checks.
            model.PropertyChanged += Model_PropertyChanged;
            
            // Each value is written only when it differs, since writing a checkbox or text field
            // fires the handlers wired in OnCreateDialog.
            if (loggingIntervalCheckbox.Checked != model.LoggingIntervalSelected)
            {
                loggingIntervalCheckbox.Checked = model.LoggingIntervalSelected;
            }

            // The enabled flags are copied unconditionally because setting them fires no handler.
            loggingIntervalValue.Enabled = model.LoggingIntervalGroupEnabled;
            loggingIntervalValueUnit.Enabled = model.LoggingIntervalGroupEnabled;

            if (loggingIntervalValue.Text != model.LoggingIntervalValue)
            {
                loggingIntervalValue.Text = model.LoggingIntervalValue;
            }
            if (loggingIntervalValueUnit.SelectedItemPosition != model.LoggingIntervalValueUnitSelectedIndex)
            {
                // Restored without an animation argument, unlike the graph dialog's reading
                // spinner.
                loggingIntervalValueUnit.SetSelection(model.LoggingIntervalValueUnitSelectedIndex);
            }

            if (loggingConditionCheckbox.Checked != model.LoggingConditionSelected)
            {
                loggingConditionCheckbox.Checked = model.LoggingConditionSelected;
            }

            loggingConditionReading.Enabled = model.LoggingConditionGroupEnabled;
            loggingConditionComparison.Enabled = model.LoggingConditionGroupEnabled;
            loggingConditionValue.Enabled = model.LoggingConditionGroupEnabled;
            loggingConditionValueUnit.Enabled = model.LoggingConditionGroupEnabled;

            if (loggingConditionReading.SelectedItemPosition != model.LoggingConditionReadingSelectedIndex)
            {
                loggingConditionReading.SetSelection(model.LoggingConditionReadingSelectedIndex);
            }
            if (loggingConditionComparison.SelectedItemPosition != model.LoggingConditionComparisonSelectedIndex)
            {
                loggingConditionComparison.SetSelection(model.LoggingConditionComparisonSelectedIndex);
            }
            if (loggingConditionValue.Text != model.LoggingConditionValue)
            {
                loggingConditionValue.Text = model.LoggingConditionValue;
            }

            // The unit list is rebuilt because a LoggingConditionValueUnits change made while the
            // dialog was stopped was not received. The adapter must be replaced before
            // SetSelection, so the index refers to the current list.
            loggingConditionValueUnit.Adapter = new StringListAdapter(Activity, model.LoggingConditionValueUnits);
            if (loggingConditionValueUnit.SelectedItemPosition != model.LoggingConditionValueUnitSelectedIndex)
            {
                loggingConditionValueUnit.SetSelection(model.LoggingConditionValueUnitSelectedIndex);
            }

            // Runs after base.OnStart has shown the dialog, so the positive button can be found.
            UpdateValidState();
        }

        /// <summary>
        /// Unsubscribing here pairs with OnStart, so the handler never runs while stopped or after
        /// the views are nulled.
        /// </summary>
        public override void OnStop()
        {
            base.OnStop();

            model.PropertyChanged -= Model_PropertyChanged;
        }

        /// <summary>
        /// Dispatches on the property name string, so each case must match the model's property
        /// name exactly; any other name is ignored.
        /// </summary>
        void Model_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "IsValid":
                    UpdateValidState();
                    break;
                case "LoggingIntervalSelected":
                    if (loggingIntervalCheckbox.Checked != model.LoggingIntervalSelected)
                    {
                        loggingIntervalCheckbox.Checked = model.LoggingIntervalSelected;
                    }
                    break;
                // Enables or disables every input of the interval group together, following the
                // model rather than the checkbox directly.
                case "LoggingIntervalGroupEnabled":
                    loggingIntervalValue.Enabled = model.LoggingIntervalGroupEnabled;
                    loggingIntervalValueUnit.Enabled = model.LoggingIntervalGroupEnabled;
                    break;
                case "LoggingIntervalValue":
                    if (loggingIntervalValue.Text != model.LoggingIntervalValue)
                    {
                        loggingIntervalValue.Text = model.LoggingIntervalValue;
                    }
                    break;
                case "LoggingIntervalValueUnitSelectedIndex":
                    if (loggingIntervalValueUnit.SelectedItemPosition != model.LoggingIntervalValueUnitSelectedIndex)
                    {
                        loggingIntervalValueUnit.SetSelection(model.LoggingIntervalValueUnitSelectedIndex);
                    }
                    break;
                case "LoggingConditionSelected":
                    if (loggingConditionCheckbox.Checked != model.LoggingConditionSelected)
                    {
                        loggingConditionCheckbox.Checked = model.LoggingConditionSelected;
                    }
                    break;
                // Enables or disables the four inputs of the condition group as one unit.
                case "LoggingConditionGroupEnabled":
                    loggingConditionReading.Enabled = model.LoggingConditionGroupEnabled;
                    loggingConditionComparison.Enabled = model.LoggingConditionGroupEnabled;
                    loggingConditionValue.Enabled = model.LoggingConditionGroupEnabled;
                    loggingConditionValueUnit.Enabled = model.LoggingConditionGroupEnabled;
                    break;
                case "LoggingConditionReadingSelectedIndex":
                    if (loggingConditionReading.SelectedItemPosition != model.LoggingConditionReadingSelectedIndex)
                    {
                        loggingConditionReading.SetSelection(model.LoggingConditionReadingSelectedIndex);
                    }
                    break;
                case "LoggingConditionComparisonSelectedIndex":
                    if (loggingConditionComparison.SelectedItemPosition != model.LoggingConditionComparisonSelectedIndex)
                    {
                        loggingConditionComparison.SetSelection(model.LoggingConditionComparisonSelectedIndex);
                    }
                    break;
                case "LoggingConditionValue":
                    if (loggingConditionValue.Text != model.LoggingConditionValue)
                    {
                        loggingConditionValue.Text = model.LoggingConditionValue;
                    }
                    break;
                // A new unit list, for example after a different reading is chosen, needs a fresh
                // adapter. The selection is restored by the separate
                // LoggingConditionValueUnitSelectedIndex notification.
                case "LoggingConditionValueUnits":
                    loggingConditionValueUnit.Adapter = new StringListAdapter(Activity, model.LoggingConditionValueUnits);
                    break;
                case "LoggingConditionValueUnitSelectedIndex":
                    if (loggingConditionValueUnit.SelectedItemPosition != model.LoggingConditionValueUnitSelectedIndex)
                    {
                        loggingConditionValueUnit.SetSelection(model.LoggingConditionValueUnitSelectedIndex);
                    }
                    break;
            }
        }

        /// <summary>
        /// Returns false, matching what the Cancel button passes to CompleteDialog.
        /// </summary>
        protected override bool CreateCancelationResult()
        {
            return false;
        }

        /// <summary>
        /// Ties the OK button to model.IsValid. It is skipped when no dialog exists yet.
        /// </summary>
        private void UpdateValidState()
        {
            if (Dialog != null)
            {
                Dialog.JavaCast<AlertDialog>().GetButton((int)DialogButtonType.Positive).Enabled = model.IsValid;
            }
        }
    }
}
