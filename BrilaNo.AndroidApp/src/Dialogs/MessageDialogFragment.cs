/*
 * Informational dialog with one OK button. Its task completes with 0 both on OK and on
 * cancellation, so awaiting it only tells the caller that the user has closed the message.
 */
using Android.App;
using Android.OS;
using System;
using System.Threading.Tasks;

namespace BrilaNo.AndroidApp.Dialogs
{
    class MessageDialogFragment : AsyncDialogFragment<int>
    {
        private readonly string title;
        private readonly string message;

        private const string Title_BundleName = "TITLE";
        private const string Message_BundleName = "MESSAGE";

        public MessageDialogFragment(string title, string message, TaskCompletionSource<int> resultPromise)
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
            builder.SetPositiveButton(global::Android.Resource.String.Ok,
                (e, o) => CompleteDialog(0));
            return builder.Create();
        }

        /// <summary>
        /// Matches the OK value, so callers never need to distinguish how the dialog was closed.
        /// </summary>
        protected override int CreateCancelationResult() => 0;
    }
}
