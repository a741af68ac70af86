/*
 * Shows a scrollable dialog with a label and a text field for each property of the model. Each
 * keystroke is written straight back to its property. OK and Cancel complete the base class's
 * result with true or false, and CreateCancelationResult gives false for any other cancellation.
 * While started, the dialog listens for IsValid changes and enables or disables OK to match.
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
    /// Edits the properties of a connection, one labelled text field each; OK is enabled while
    /// the model says the values are valid.
    /// </summary>
    class PropertyEditDialogFragment : AsyncDialogFragment<bool>
    {
        private readonly IPropertyEditorModel model;

        public PropertyEditDialogFragment(IPropertyEditorModel model, TaskCompletionSource<bool> resultPromise)
            : base(resultPromise)
        {
            this.model = model;
        }

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            var builder = new AlertDialog.Builder(Activity);
            builder.SetTitle(this.model.Title);
            var layout = new LinearLayout(Activity);
            layout.Orientation = Orientation.Vertical;
            var padding = (int)(16 * this.Resources.DisplayMetrics.Density);
            layout.SetPadding(padding, padding, padding, padding);
            foreach (var property in this.model.Properties)
            {
                var label = new TextView(Activity);
                label.Text = property.Name;
                layout.AddView(label);
                var valueEditText = new EditText(Activity);
                valueEditText.Text = property.Value;
                // Each handler captures its own property and field, as C# makes a new foreach
                // variable per pass. Values are written while typing, so Cancel does not restore
                // the old ones.
                valueEditText.TextChanged += (e, o) =>
                {
                    property.Value = valueEditText.Text;
                };
                layout.AddView(valueEditText);
            }
            // The scroll view keeps every field reachable when the properties do not fit on the
            // screen.
            var scrollView = new ScrollView(Activity);
            scrollView.AddView(layout);
            builder.SetView(scrollView);
            builder.SetPositiveButton(global::Android.Resource.String.Ok,
                (e, o) => CompleteDialog(true));
            builder.SetNegativeButton(global::Android.Resource.String.Cancel,
                (e, o) => CompleteDialog(false));
            return builder.Create();
        }

        public override void OnStart()
        {
            base.OnStart();
            // The subscription lives from start to stop. UpdateValidState runs after base.OnStart
            // because the dialog, and with it the OK button, is shown only there.
            this.model.PropertyChanged += this.Model_PropertyChanged;
            this.UpdateValidState();
        }

        public override void OnStop()
        {
            base.OnStop();
            this.model.PropertyChanged -= this.Model_PropertyChanged;
        }

        private void Model_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(IPropertyEditorModel.IsValid))
                this.UpdateValidState();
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
