/*
 * Lets the user pick an entry from the model's ReadingSelectionNames and toggle its IsDefault
 * flag, keeping a spinner and a checkbox in two-way sync with an IUnitSelectionEditorModel. Widget
 * events write into the model. Between OnStart and OnStop the model's PropertyChanged handler
 * pushes changes back, skipping values already shown. The task completes with one of three
 * UnitSelectionResult values: OK applies to this reading, the neutral button applies to all, and
 * Cancel or any cancellation gives Canceled.
 */
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using BrilaNo.UIModel;
using Java.Interop;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using X = BrilaNo.CommonResources.Properties;

namespace BrilaNo.AndroidApp.Dialogs
{
    class UnitSelectionEditorDialogFragment : AsyncDialogFragment<UnitSelectionResult>
    {
        private readonly IUnitSelectionEditorModel model;

        private CheckBox isDefaultCheckBox;

        private Spinner unitSelSpinner;

        public UnitSelectionEditorDialogFragment(IUnitSelectionEditorModel model, TaskCompletionSource<UnitSelectionResult> resultPromise)
            : base(resultPromise)
        {
            this.model = model;
        }

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            var builder = new AlertDialog.Builder(Activity);
            var dialogView = Activity.LayoutInflater.Inflate(Resource.Layout.FragmentUnitSelectionEditor, null);
            builder.SetTitle(this.model.Title);

            isDefaultCheckBox = dialogView.FindViewById<CheckBox>(Resource.Id.fragment_unit_sel_checkbox);
            // The checkbox label comes from shared resources, like the neutral button's UseForAll
            // text.
            isDefaultCheckBox.Text = X.Resources.DefaultUnit;

            unitSelSpinner = dialogView.FindViewById<Spinner>(Resource.Id.fragment_unit_sel_spinner);
            unitSelSpinner.Adapter = new UnitSelectionAdapter(Activity, this.model);

            builder.SetView(dialogView);

            isDefaultCheckBox.CheckedChange += (e, o) =>
            {
                this.model.IsDefault = isDefaultCheckBox.Checked;
            };

            unitSelSpinner.ItemSelected += (sender, e) =>
            {
                this.model.ReadingSelectionSelectedIndex = e.Position;
            };

            unitSelSpinner.NothingSelected += (e, o) =>
            {
                // -1 tells the model that nothing is selected.
                this.model.ReadingSelectionSelectedIndex = -1;
            };

            // Both OK and the neutral button complete with an update; they differ only in scope,
            // which the caller reads from the result.
            builder.SetPositiveButton(global::Android.Resource.String.Ok,
                (e, o) => CompleteDialog(UnitSelectionResult.SettingUpdatedForThisReading));
            builder.SetNeutralButton(X.Resources.UseForAll,
                (e, o) => CompleteDialog(UnitSelectionResult.SettingUpdatedForAll));
            builder.SetNegativeButton(global::Android.Resource.String.Cancel,
                (e, o) => CompleteDialog(UnitSelectionResult.Canceled));
            return builder.Create();
        }

        public override void OnDestroy()
        {
            base.OnDestroy();

            // References are dropped when the fragment itself is destroyed, and a rebuilt dialog
            // reassigns them in OnCreateDialog.
            isDefaultCheckBox = null;
            unitSelSpinner = null;
        }

        public override void OnStart()
        {
            base.OnStart();

            // Listening only while started; the comparisons below catch up on model changes made
            // while stopped.
            this.model.PropertyChanged += this.Model_PropertyChanged;

            if (isDefaultCheckBox.Checked != model.IsDefault)
                isDefaultCheckBox.Checked = model.IsDefault;

            if (unitSelSpinner.SelectedItemPosition != this.model.ReadingSelectionSelectedIndex)
                unitSelSpinner.SetSelection(this.model.ReadingSelectionSelectedIndex);
            // Called after base.OnStart has shown the dialog, so its buttons can be fetched.
            this.UpdateValidState();
        }

        public override void OnStop()
        {
            base.OnStop();
            this.model.PropertyChanged -= this.Model_PropertyChanged;
        }

        private void Model_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(IUnitSelectionEditorModel.IsValid):
                    this.UpdateValidState();
                    break;

                case nameof(IUnitSelectionEditorModel.IsDefault):
                    // Comparing first avoids re-raising CheckedChange, which would write the same
                    // value back into the model.
                    if (isDefaultCheckBox.Checked != model.IsDefault)
                        isDefaultCheckBox.Checked = model.IsDefault;
                    break;

                case nameof(IUnitSelectionEditorModel.ReadingSelectionSelectedIndex):
                    if (unitSelSpinner.SelectedItemPosition != this.model.ReadingSelectionSelectedIndex)
                        unitSelSpinner.SetSelection(this.model.ReadingSelectionSelectedIndex);
                    break;
            }
        }

        private void UpdateValidState()
        {
            if (this.Dialog != null)
            {
                var isValid = this.model.IsValid;
                // -1 and -3 are Android's positive and neutral button ids, so OK and the UseForAll
                // button are both gated on IsValid while Cancel stays enabled.
                this.Dialog.JavaCast<AlertDialog>().GetButton(-1).Enabled = isValid;
                this.Dialog.JavaCast<AlertDialog>().GetButton(-3).Enabled = isValid;
            }
        }

        /// <summary>
        /// Back or outside-touch cancellation gives the same result as the Cancel button.
        /// </summary>
        protected override UnitSelectionResult CreateCancelationResult() => UnitSelectionResult.Canceled;

        class UnitSelectionAdapter : SimpleStringAdapter
        {
            private readonly IUnitSelectionEditorModel model;

            public UnitSelectionAdapter(Activity activity, IUnitSelectionEditorModel model)
                : base(activity)
            {
                this.model = model;
            }

            /// <summary>
            /// Reads ReadingSelectionNames from the model on each call, so positions match
            /// ReadingSelectionSelectedIndex.
            /// </summary>
            public override int Count => this.model.ReadingSelectionNames.Count;

            public override string GetItemText(int position)
            {
                return this.model.ReadingSelectionNames[position];
            }
        }
    }
}
