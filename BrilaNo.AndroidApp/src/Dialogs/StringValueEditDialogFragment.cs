/*
 * Edits one string value through a dialog with a single text field, bound both ways to the model.
 * Typing writes model.Value, and the model's Value changes are written back to the field. IsValid
 * changes enable or disable OK, and the buttons complete the result with true or false. Handlers
 * are attached only between OnStart and OnStop.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Widget;
using BrilaNo.UIModel;
using System.ComponentModel;
using System.Threading.Tasks;

namespace BrilaNo.AndroidApp.Dialogs
{
    /// <summary>
    /// Edits one text value; OK is enabled while the model says the value is valid.
    /// </summary>
    class StringValueEditDialogFragment : AsyncDialogFragment<bool>
    {
        private readonly IStringValueEditorModel model;
        private EditText valueEditText;

        public StringValueEditDialogFragment(IStringValueEditorModel model, TaskCompletionSource<bool> resultPromise)
            : base(resultPromise)
        {
            this.model = model;
        }

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            var builder = new AlertDialog.Builder(Activity);
            builder.SetTitle(this.model.Title);
            builder.SetMessage(this.model.Description);
            this.valueEditText = new EditText(Activity);
            this.valueEditText.TextChanged += (e, o) =>
            {
                this.model.Value = this.valueEditText.Text;
            };
            builder.SetView(this.valueEditText);
            builder.SetPositiveButton(global::Android.Resource.String.Ok,
                (e, o) => CompleteDialog(true));
            builder.SetNegativeButton(global::Android.Resource.String.Cancel,
                (e, o) => CompleteDialog(false));
            return builder.Create();
        }

        public override void OnDestroyView()
        {
            base.OnDestroyView();
            // The field goes with the view. OnCreateDialog creates it again before the next
            // OnStart reads it.
            this.valueEditText = null;
        }

        public override void OnStart()
        {
            base.OnStart();
            this.model.PropertyChanged += this.Model_PropertyChanged;
            // Shows the model's current value on start. The comparison avoids a needless
            // TextChanged that would write the same value back.
            if (this.valueEditText.Text != this.model.Value)
                this.valueEditText.Text = this.model.Value;
            // Runs after base.OnStart, since the OK button exists only once the dialog is shown.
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
                case nameof(IStringValueEditorModel.IsValid):
                    this.UpdateValidState();
                    break;
                case nameof(IStringValueEditorModel.Value):
                    // Setting Text fires TextChanged, which sets model.Value and raises this event
                    // again. The comparison ends that cycle once field and model agree.
                    if (this.valueEditText.Text != this.model.Value)
                        this.valueEditText.Text = this.model.Value;
                    break;
            }
        }

        protected override bool CreateCancelationResult() => false;

        private void UpdateValidState()
        {
            // Before the dialog exists there is no button to update, so nothing is done.
            if (this.Dialog != null)
                this.Dialog.JavaCast<AlertDialog>().GetButton((int)DialogButtonType.Positive).Enabled = this.model.IsValid;
        }
    }
}
