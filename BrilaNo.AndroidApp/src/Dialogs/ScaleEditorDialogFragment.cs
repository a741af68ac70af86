/*
 * Edits a scale through an IScaleEditorModel using a mode spinner, custom max and min text fields
 * and a custom unit spinner. The custom fields are enabled only while the model's
 * CustomValueEnabled is true. Widget events write each edit into the model. Between OnStart and
 * OnStop the model's PropertyChanged handler pushes model changes back into the matching widget,
 * skipping values the widget already shows. The OK button follows the model's IsValid, and the
 * task completes with true for OK and false for Cancel or cancellation, leaving the edited values
 * in the model.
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
using X = BrilaNo.CommonResources.Properties;

namespace BrilaNo.AndroidApp.Dialogs
{
    class ScaleEditorDialogFragment : AsyncDialogFragment<bool>
    {
        private readonly IScaleEditorModel model;

        private Spinner scaleMode;

        private EditText scaleMax;

        private EditText scaleMin;

        private Spinner scaleUnit;

        public ScaleEditorDialogFragment(IScaleEditorModel model, TaskCompletionSource<bool> resultPromise)
            : base(resultPromise)
        {
            this.model = model;
        }

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            var builder = new AlertDialog.Builder(Activity);
            builder.SetTitle(this.model.Title);

            var dialogView = Activity.LayoutInflater.Inflate(Resource.Layout.FragmentScaleEditor, null);
            builder.SetView(dialogView);

            this.scaleMode = dialogView.FindViewById<Spinner>(Resource.Id.fragment_scale_editor_scale_type_spinner);
            this.scaleMax = dialogView.FindViewById<EditText>(Resource.Id.fragment_scale_editor_max);
            this.scaleMin = dialogView.FindViewById<EditText>(Resource.Id.fragment_scale_editor_min);

            this.scaleUnit = dialogView.FindViewById<Spinner>(Resource.Id.fragment_messurement_editor_unit_spinner);

            // Hints are taken from the shared resource strings, so both fields show their labels
            // while empty.
            this.scaleMax.Hint = X.Resources.Max;
            this.scaleMin.Hint = X.Resources.Min;

            // Both adapters read the model's name lists on demand, so the spinners index the same
            // lists as SelectedScaleModeIndex and SelectedCustomValueUnitIndex.
            this.scaleMode.Adapter = new ScaleModeAdapter(Activity, this.model);
            this.scaleUnit.Adapter = new ScaleUnitAdapter(Activity, this.model);

            // A -1 index tells the model that no mode is selected; the unit spinner below follows
            // the same rule.
            this.scaleMode.NothingSelected += (e, o) =>
            {
                this.model.SelectedScaleModeIndex = -1;
            };
            this.scaleMode.ItemSelected += (sender, e) =>
            {
                this.model.SelectedScaleModeIndex = e.Position;
            };

            // Each keystroke copies the whole text into the model as a string; whether it is
            // acceptable shows up through the model's IsValid.
            this.scaleMax.TextChanged += (e, o) =>
            {
                this.model.CustomValueMaxNumber = this.scaleMax.Text;
            };
            this.scaleMin.TextChanged += (e, o) =>
            {
                this.model.CustomValueMinNumber = this.scaleMin.Text;
            };

            this.scaleUnit.NothingSelected += (e, o) =>
            {
                this.model.SelectedCustomValueUnitIndex = -1;
            };
            this.scaleUnit.ItemSelected += (sender, e) =>
            {
                this.model.SelectedCustomValueUnitIndex = e.Position;
            };


            builder.SetPositiveButton(global::Android.Resource.String.Ok,
                (e, o) => CompleteDialog(true));
            builder.SetNegativeButton(global::Android.Resource.String.Cancel,
                (e, o) => CompleteDialog(false));

            return builder.Create();
        }

        public override void OnStart()
        {
            base.OnStart();

            this.model.PropertyChanged += this.Model_PropertyChanged;

            // Enablement is applied here for the first showing and again on each
            // CustomValueEnabled change, so the custom fields follow the model.
            this.scaleMax.Enabled = this.model.CustomValueEnabled;
            this.scaleMin.Enabled = this.model.CustomValueEnabled;
            this.scaleUnit.Enabled = this.model.CustomValueEnabled;
            // Each widget is only touched when it differs from the model, so syncing does not fire
            // the change events that would write the same value back.
            if (this.scaleMode.SelectedItemPosition != this.model.SelectedScaleModeIndex)
                this.scaleMode.SetSelection(this.model.SelectedScaleModeIndex, animate: false);
            if (this.scaleMax.Text != this.model.CustomValueMaxNumber)
                this.scaleMax.Text = this.model.CustomValueMaxNumber;
            if (this.scaleMin.Text != this.model.CustomValueMinNumber)
                this.scaleMin.Text = this.model.CustomValueMinNumber;
            if (this.scaleUnit.SelectedItemPosition != this.model.SelectedCustomValueUnitIndex)
                this.scaleUnit.SetSelection(this.model.SelectedCustomValueUnitIndex, animate: false);
            // Called after base.OnStart has shown the dialog, since the AlertDialog's OK button
            // exists only from then on.
            this.UpdateValidState();
        }

        public override void OnStop()
        {
            base.OnStop();
            // Unsubscribing here keeps the model from updating widgets while the fragment is
            // stopped; OnStart resyncs on return.
            this.model.PropertyChanged -= this.Model_PropertyChanged;
        }

        public override void OnDestroyView()
        {
            base.OnDestroyView();
            // The retained fragment outlives these views, and OnCreateDialog finds new ones when
            // the dialog is rebuilt.
            this.scaleMode = null;
            this.scaleMax = null;
            this.scaleMin = null;
            this.scaleUnit = null;
        }

        private void Model_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(IScaleEditorModel.IsValid):
                    this.UpdateValidState();
                    break;

                case nameof(IScaleEditorModel.CustomValueEnabled):
                    this.scaleMax.Enabled = this.model.CustomValueEnabled;
                    this.scaleMin.Enabled = this.model.CustomValueEnabled;
                    this.scaleUnit.Enabled = this.model.CustomValueEnabled;
                    break;
                case nameof(IScaleEditorModel.SelectedScaleModeIndex):
                    // Mode changes coming from the model animate the spinner, unlike the initial
                    // sync in OnStart and the other spinner updates.
                    if (this.scaleMode.SelectedItemPosition != this.model.SelectedScaleModeIndex)
                        this.scaleMode.SetSelection(this.model.SelectedScaleModeIndex, animate: true);
                    break;
                case nameof(IScaleEditorModel.CustomValueMaxNumber):
                    if (this.scaleMax.Text != this.model.CustomValueMaxNumber)
                        this.scaleMax.Text = this.model.CustomValueMaxNumber;
                    break;
                case nameof(IScaleEditorModel.CustomValueMinNumber):
                    if (this.scaleMin.Text != this.model.CustomValueMinNumber)
                        this.scaleMin.Text = this.model.CustomValueMinNumber;
                    break;
                case nameof(IScaleEditorModel.SelectedCustomValueUnitIndex):
                    if (this.scaleUnit.SelectedItemPosition != this.model.SelectedCustomValueUnitIndex)
                        this.scaleUnit.SetSelection(this.model.SelectedCustomValueUnitIndex, animate: false);
                    break;
            }
        }

        private void UpdateValidState()
        {
            // Only OK is gated; Cancel remains usable while the input is invalid.
            if (this.Dialog != null)
                this.Dialog.JavaCast<AlertDialog>().GetButton((int)DialogButtonType.Positive).Enabled = this.model.IsValid;
        }

        /// <summary>
        /// Cancellation counts as declining, the same as the Cancel button.
        /// </summary>
        protected override bool CreateCancelationResult() => false;

        /// <summary>
        /// Serves ScaleModeNames from the model on each call, so positions match
        /// SelectedScaleModeIndex.
        /// </summary>
        class ScaleModeAdapter : SimpleStringAdapter
        {
            private readonly IScaleEditorModel model;

            public ScaleModeAdapter(Activity activity, IScaleEditorModel model)
                : base(activity)
            {
                this.model = model;
            }

            public override int Count => this.model.ScaleModeNames.Count;

            public override string GetItemText(int position)
            {
                return this.model.ScaleModeNames[position];
            }
        }

        /// <summary>
        /// Serves CustomValueUnitNames from the model on each call, so positions match
        /// SelectedCustomValueUnitIndex.
        /// </summary>
        class ScaleUnitAdapter : SimpleStringAdapter
        {
            private readonly IScaleEditorModel model;

            public ScaleUnitAdapter(Activity activity, IScaleEditorModel model)
                : base(activity)
            {
                this.model = model;
            }

            public override int Count => this.model.CustomValueUnitNames.Count;

            public override string GetItemText(int position)
            {
                return this.model.CustomValueUnitNames[position];
            }
        }
    }
}
