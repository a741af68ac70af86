/*
 * Two dialog fragments that each hand a single result to the base class's CompleteDialog, backed
 * by the TaskCompletionSource given to their constructor. The first edits a preset's name and
 * default flag and yields true for OK, or false for Cancel and for cancellation. The second asks
 * for an export file name and yields the entered text for OK, or null otherwise. The preset dialog
 * keeps its widgets and model in two-way sync: widget events write into the model, and between
 * OnStart and OnStop model PropertyChanged events write back. Both enable OK only while their
 * input is valid, rechecked on start and on every relevant change.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Widget;
using BrilaNo.UIModel;
using System;
using System.Linq;
using X = BrilaNo.CommonResources.Properties;

namespace BrilaNo.AndroidApp.Dialogs
{
    internal sealed class SavePresetDialogFragment : AsyncDialogFragment<bool>
    {
        /// <summary>
        /// Shared by the widget event lambdas, which write into it, and by Model_PropertyChanged,
        /// which reads from it.
        /// </summary>
        private readonly ISavePresetHandlerModel model;

        /// <summary>
        /// Both widget fields are set in OnCreateDialog and cleared in OnDestroyView; model events
        /// reach them only between OnStart and OnStop, while they are set.
        /// </summary>
        private CheckBox isDefaultPreset;
        private EditText presetName;

        public SavePresetDialogFragment(ISavePresetHandlerModel model, System.Threading.Tasks.TaskCompletionSource<bool> resultPromise) : base(resultPromise)
        {
            this.model = model;
        }

        public override Android.App.Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            var builder = new AlertDialog.Builder(this.Activity);
            builder.SetTitle(this.model.Title);

            var view = this.Activity.LayoutInflater.Inflate(Resource.Layout.dialog_save_preset, null);
            builder.SetView(view);

            this.isDefaultPreset = view.FindViewById<CheckBox>(Resource.Id.is_default_preset);
            this.presetName = view.FindViewById<EditText>(Resource.Id.preset_name);

            this.isDefaultPreset.Text = X.Resources.DefaultPreset;

            // Applied here and again in OnStart, so the widget is correct even if the model
            // changed before the dialog started.
            this.presetName.Enabled = this.model.PresetNameEnabled;
            // Every user change is pushed into the model; if the model echoes it back as
            // PropertyChanged, the handler compares before assigning, so the loop stops.
            this.isDefaultPreset.CheckedChange += (s, e) => this.model.IsDefaultPreset = this.isDefaultPreset.Checked;
            this.presetName.TextChanged += (s, e) => this.model.PresetName = this.presetName.Text;

            // Neither button validates here; OK can only be pressed while UpdateValidState leaves
            // it enabled.
            builder.SetPositiveButton(Android.Resource.String.Ok, (s, e) => this.CompleteDialog(true));
            builder.SetNegativeButton(Android.Resource.String.Cancel, (s, e) => this.CompleteDialog(false));

            return builder.Create();
        }

        public override void OnStart()
        {
            base.OnStart();

            // Subscribed here and removed in OnStop, so model changes only touch the widgets while
            // the dialog is started.
            this.model.PropertyChanged += this.Model_PropertyChanged;

            this.presetName.Enabled = this.model.PresetNameEnabled;

            // Assigns only when the values differ, so the widget's change handler does not write
            // an identical value back into the model.
            if (this.isDefaultPreset.Checked != this.model.IsDefaultPreset)
            {
                this.isDefaultPreset.Checked = this.model.IsDefaultPreset;
            }
            if (this.presetName.Text != this.model.PresetName)
            {
                this.presetName.Text = this.model.PresetName;
            }

            // Runs after base.OnStart, by which point the dialog has been shown and its positive
            // button exists.
            this.UpdateValidState();
        }

        public override void OnStop()
        {
            base.OnStop();

            this.model.PropertyChanged -= this.Model_PropertyChanged;
        }

        public override void OnDestroyView()
        {
            base.OnDestroyView();

            // Drops the view references once the dialog's views are gone, so the fragment does not
            // keep them alive.
            this.isDefaultPreset = null;
            this.presetName = null;
        }

        private void Model_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                // Any change in the model's validity toggles the OK button.
                case nameof(this.model.IsValid):
                    this.UpdateValidState();
                    break;
                case nameof(this.model.PresetNameEnabled):
                    this.presetName.Enabled = this.model.PresetNameEnabled;
                    break;
                case nameof(this.model.IsDefaultPreset):
                    if (this.isDefaultPreset.Checked != this.model.IsDefaultPreset)
                    {
                        this.isDefaultPreset.Checked = this.model.IsDefaultPreset;
                    }
                    break;
                case nameof(this.model.PresetName):
                    if (this.presetName.Text != this.model.PresetName)
                    {
                        this.presetName.Text = this.model.PresetName;
                    }
                    break;
            }
        }

        private void UpdateValidState()
        {
            // Does nothing while the fragment has no Dialog.
            if (this.Dialog != null)
            {
                // Dialog is typed as the base Dialog class, so it is cast to AlertDialog to reach
                // its positive button.
                this.Dialog.JavaCast<AlertDialog>().GetButton((int)DialogButtonType.Positive).Enabled = this.model.IsValid;
            }
        }

        /// <summary>
        /// Result supplied to the base class for a cancellation; it matches what the Cancel button
        /// gives.
        /// </summary>
        protected override bool CreateCancelationResult()
        {
            return false;
        }
    }

    internal class ExportSessionDialogFragment : AsyncDialogFragment<string>
    {
        /// <summary>
        /// Characters the platform forbids in a file name; entered text containing any of them
        /// keeps OK disabled.
        /// </summary>
        private static readonly char[] InvalidPathChars = System.IO.Path.GetInvalidFileNameChars();
        private readonly string filename;
        private EditText valueEditText;

        public ExportSessionDialogFragment(string filename, System.Threading.Tasks.TaskCompletionSource<string> resultPromise) : base(resultPromise)
        {
            this.filename = filename;
        }

        public override Android.App.Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            var builder = new AlertDialog.Builder(this.Activity);
            var view = this.Activity.LayoutInflater.Inflate(Resource.Layout.dialog_export_session, null);

            builder.SetTitle(X.Resources.ExportSession);

            this.valueEditText = view.FindViewById<EditText>(Resource.Id.export_name);
            // Prefills the suggested name only on a fresh creation, not when the dialog is
            // recreated from saved state.
            if (savedInstanceState == null)
            {
                this.valueEditText.Text = this.filename;
            }
            // Every edit rechecks whether OK may be pressed.
            this.valueEditText.TextChanged += (sender, e) => this.UpdateValidState();

            builder.SetView(view);

            // OK yields the text as typed; Cancel yields null, the same value as a cancellation.
            builder.SetPositiveButton(Android.Resource.String.Ok, (s, e) => this.CompleteDialog(this.valueEditText.Text));
            builder.SetNegativeButton(Android.Resource.String.Cancel, (s, e) => this.CompleteDialog(null));

            return builder.Create();
        }

        public override void OnDestroyView()
        {
            base.OnDestroyView();

            this.valueEditText = null;
        }

        public override void OnStart()
        {
            base.OnStart();

            this.UpdateValidState();
        }

        protected override string CreateCancelationResult() => null;

        private void UpdateValidState()
        {
            if (this.Dialog != null)
            {
                // Example: "run1.csv" enables OK; "   " disables it as whitespace only; "a/b"
                // disables it because '/' is among the invalid file name characters.
                this.Dialog.JavaCast<AlertDialog>().GetButton((int)DialogButtonType.Positive).Enabled = !string.IsNullOrWhiteSpace(this.valueEditText.Text)
                                                                                                        && !InvalidPathChars.Any(this.valueEditText.Text.Contains);
            }
        }
    }
}
