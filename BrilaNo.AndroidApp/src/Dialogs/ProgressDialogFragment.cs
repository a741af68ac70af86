/*
 * Shows a message with an indeterminate spinner and no title in a dialog the user cannot cancel,
 * so it stays up until code dismisses it. It produces no result.
 */
using Android.App;
using Android.OS;
using Android.Views;

namespace BrilaNo.AndroidApp.Dialogs
{
    class ProgressDialogFragment : DialogFragment
    {
        private readonly string message;

        public ProgressDialogFragment(string message)
        {
            this.message = message;
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            this.RetainInstance = true;
            this.Cancelable = false;
        }

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            var dialog = new ProgressDialog(this.Activity);

            dialog.RequestWindowFeature((int)WindowFeatures.NoTitle);
            dialog.SetMessage(this.message);
            dialog.Indeterminate = true;

            return dialog;
        }

        public override void OnDestroyView()
        {
            var dialog = this.Dialog;

            // With the instance retained, clearing the dismiss message keeps the dialog from being
            // dismissed when only its view is torn down, such as on rotation.
            if (dialog != null && this.RetainInstance)
                dialog.SetDismissMessage(null);

            base.OnDestroyView();
        }
    }
}
