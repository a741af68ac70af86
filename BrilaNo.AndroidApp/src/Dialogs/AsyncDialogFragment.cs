/*
 * Base for dialogs that report their outcome by completing a TaskCompletionSource handed in by the
 * caller, so code awaiting its Task resumes when the user answers. Subclasses build the dialog and
 * call CompleteDialog, which sets the result and then dismisses. A cancel instead sets the
 * subclass's CreateCancelationResult value, or that method's exception if it throws.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;

namespace BrilaNo.AndroidApp.Dialogs
{
    abstract class AsyncDialogFragment<TResult>
        : DialogFragment
    {
        private TaskCompletionSource<TResult> resultPromise;
        private readonly HashSet<int> savedIDs = new HashSet<int>();

        protected AsyncDialogFragment(TaskCompletionSource<TResult> resultPromise)
        {
            this.resultPromise = resultPromise;
            // Retained, so the fragment and its pending promise outlive activity recreation.
            this.RetainInstance = true;
        }

        public override void OnDestroyView()
        {
            var dialog = this.Dialog;

            if (dialog != null && this.RetainInstance)
                dialog.SetDismissMessage(null);

            base.OnDestroyView();
        }

        public override void OnCancel(IDialogInterface dialog)
        {
            base.OnCancel(dialog);

            if (this.resultPromise != null)
            {
                try
                {
                    this.resultPromise.SetResult(this.CreateCancelationResult());
                }
                catch (Exception ex)
                {
                    this.resultPromise.SetException(ex);
                }
            }
        }

        protected void CompleteDialog(TResult result)
        {
            this.resultPromise?.SetResult(result);
            this.Dismiss();
        }

        protected abstract TResult CreateCancelationResult();
    }
}
