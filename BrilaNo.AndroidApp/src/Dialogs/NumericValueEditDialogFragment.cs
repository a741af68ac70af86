/*
 * Edits a numeric value and an optional unit held in an INumericValueEditorModel, keeping the text
 * field, the unit spinner and the model in two-way sync. Widget events write into the model.
 * Between OnStart and OnStop the fragment also handles the model's PropertyChanged and pushes
 * changes back into the widgets, comparing first so an echoed value is not written again. OK is
 * enabled only while the model's IsValid is true. The task completes with true for OK and false
 * for Cancel or cancellation, and the edited values stay in the model.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using BrilaNo.UIModel;
using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace BrilaNo.AndroidApp.Dialogs
{
    class NumericValueEditDialogFragment : AsyncDialogFragment<bool>
    {
        private readonly INumericValueEditorModel model;

        private EditText valueEditText;

        private Spinner unitSpinner;

        public NumericValueEditDialogFragment(INumericValueEditorModel model, TaskCompletionSource<bool> resultPromise)
            : base(resultPromise)
        {
            this.model = model;
        }

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            var builder = new AlertDialog.Builder(Activity);
            var dialogView = Activity.LayoutInflater.Inflate(Resource.Layout.FragmentNumericValueEditor, null);
            builder.SetTitle(this.model.Title);
            builder.SetMessage(this.model.Description);

            this.valueEditText = dialogView.FindViewById<EditText>(Resource.Id.fragment_numericvalueeditor_valueEdit);
            this.unitSpinner = dialogView.FindViewById<Spinner>(Resource.Id.fragment_numericvalueeditor_unitSpinner);
            // Gone rather than Invisible, so a hidden unit spinner takes no room in the layout.
            this.unitSpinner.Visibility = this.model.UnitsVisible ? ViewStates.Visible : ViewStates.Gone;

            this.unitSpinner.Adapter = new ValueUnitAdapter(Activity, this.model);

            this.valueEditText.TextChanged += (e, o) =>
            {
                this.model.NumericValue = this.valueEditText.Text;
            };

            this.unitSpinner.ItemSelected += (sender, e) =>
            {
                this.model.SelectedUnitIndex = e.Position;
            };

            // -1 tells the model that no unit is selected.
            this.unitSpinner.NothingSelected += (e, o) =>
            {
                this.model.SelectedUnitIndex = -1;
            };

            builder.SetView(dialogView);

            builder.SetPositiveButton(global::Android.Resource.String.Ok,
                (e, o) => CompleteDialog(true));
            builder.SetNegativeButton(global::Android.Resource.String.Cancel,
                (e, o) => CompleteDialog(false));

            return builder.Create();
        }

        public override void OnDestroyView()
        {
            base.OnDestroyView();

            // The widgets belong to the destroyed view, so the retained fragment drops them here
            // and OnCreateDialog finds fresh ones for the next dialog.
            this.valueEditText = null;
            this.unitSpinner = null;
        }

        public override void OnStart()
        {
            base.OnStart();

            // Listening only while started; the checks below catch up on model changes made while
            // the fragment was stopped.
            this.model.PropertyChanged += this.Model_PropertyChanged;

            if (this.valueEditText.Text != this.model.NumericValue)
                this.valueEditText.Text = this.model.NumericValue;
            if (this.unitSpinner.SelectedItemPosition != this.model.SelectedUnitIndex)
                this.unitSpinner.SetSelection(this.model.SelectedUnitIndex, animate: false);
            // Done after base.OnStart, which shows the dialog, because the AlertDialog's buttons
            // are only available once it is shown.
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
                case nameof(INumericValueEditorModel.IsValid):
                    this.UpdateValidState();
                    break;
                // Skipping equal text avoids re-raising TextChanged, which would write the same
                // value back into the model.
                case nameof(INumericValueEditorModel.NumericValue):
                    if (this.valueEditText.Text != this.model.NumericValue)
                        this.valueEditText.Text = this.model.NumericValue;
                    break;
                case nameof(INumericValueEditorModel.SelectedUnitIndex):
                    if (this.unitSpinner.SelectedItemPosition != this.model.SelectedUnitIndex)
                        this.unitSpinner.SetSelection(this.model.SelectedUnitIndex, animate: false);
                    break;
            }
        }

        protected override bool CreateCancelationResult() => false;

        private void UpdateValidState()
        {
            // The positive button is OK, so an invalid value cannot be confirmed while Cancel
            // stays enabled.
            if (this.Dialog != null)
                this.Dialog.JavaCast<AlertDialog>().GetButton((int)DialogButtonType.Positive).Enabled = this.model.IsValid;
        }

        private sealed class ValueUnitAdapter : SimpleStringAdapter
        {
            private readonly INumericValueEditorModel model;

            public ValueUnitAdapter(Activity activity, INumericValueEditorModel model)
                : base(activity)
            {
                this.model = model;
            }

            /// <summary>
            /// Count and item text are read from the model on every call, so the spinner shows
            /// UnitNames as they are when it asks.
            /// </summary>
            public override int Count => this.model.UnitNames.Count;

            public override string GetItemText(int position)
            {
                return this.model.UnitNames[position];
            }
        }
    }
}
