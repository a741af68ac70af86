/*
 * Yes/no confirmation dialog that completes the caller's task with true for OK and false for
 * Cancel, so an awaiting caller tests a single bool.
 */
using Android.App;
using Android.OS;
using System;
using System.Threading.Tasks;

namespace BrilaNo.AndroidApp.Dialogs
{
    class ConfirmationDialogFragment : AsyncDialogFragment<bool>
    {
        private readonly string title;
        private readonly string message;

        public ConfirmationDialogFragment(string title, string message, TaskCompletionSource<bool> resultPromise)
            : base(resultPromise)
        {
            this.title = title;
            this.message = message;
        }

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            var builder = new AlertDialog.Builder(Activity);
            builder.SetTitle(this.title);
            builder.SetMessage(this.message);
            // Buttons use the platform's own localized Cancel and OK strings.
            builder.SetNegativeButton(global::Android.Resource.String.Cancel,
                (e, o) => CompleteDialog(false));
            builder.SetPositiveButton(global::Android.Resource.String.Ok,
                (e, o) => CompleteDialog(true));
            return builder.Create();
        }

        /// <summary>
        /// Dismissing by back or outside touch counts as a refusal, the same as pressing Cancel.
        /// </summary>
        protected override bool CreateCancelationResult() => false;
    }
}
