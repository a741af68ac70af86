/*
 * Shows a dialog for naming a graph and picking one of its readings, kept in two-way sync with an
 * IGraphCreatorModel. OnCreateDialog builds the views and wires their events so user edits flow
 * into the model. OnStart copies model state back into the views and subscribes to
 * PropertyChanged, and OnStop unsubscribes, so model changes reach the views only between those
 * two calls. Each write-back first compares view and model, so an echo from the model does not
 * reset what the user is typing. The OK button is enabled only while model.IsValid holds; OK
 * completes the dialog with true and Cancel with false.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Widget;
using Android.Support.V4.App;
using BrilaNo.UIModel;
using FragmentManager = Android.Support.V4.App.FragmentManager;

namespace BrilaNo.AndroidApp.Dialogs
{
    class CreateGraphDialogFragment : AsyncDialogFragment<bool>
    {
        private readonly IGraphCreatorModel model;

        private EditText nameEditText;
        private Spinner readingSpinner;
        private bool shouldGiveInitialFocus;

        public CreateGraphDialogFragment(IGraphCreatorModel model, TaskCompletionSource<bool> resultPromise)
            : base(resultPromise)
        {
            this.model = model;
        }

        public override Android.App.Dialog OnCreateDialog(Android.OS.Bundle savedInstanceState)
        {
            AlertDialog.Builder builder = new AlertDialog.Builder(Activity);
            
            builder.SetTitle(model.Title);
            
            View dialogView = Activity.LayoutInflater.Inflate(Resource.Layout.dialog_create_graph, null);
            nameEditText = dialogView.FindViewById<EditText>(Resource.Id.createGraphName);
            // The adapter reads the reading names straight from the model, so the spinner lists
            // whatever ReadingNames holds at the time it is drawn.
            readingSpinner = dialogView.FindViewById<Spinner>(Resource.Id.createGraphReading);
            readingSpinner.Adapter = new CreateGraphModelReadingsAdapter(Activity, model);
            
            // The name is seeded and fully selected only on first creation; on recreation OnStart
            // restores the text from the model instead.
            if (savedInstanceState == null)
            {
                nameEditText.Text = model.GraphName;
                nameEditText.SelectAll();
                shouldGiveInitialFocus = true;
            }
            // Every edit copies the whole text into model.GraphName. The resulting GraphName
            // notification finds the text already equal and leaves the EditText alone, which
            // avoids a write-back loop.
            nameEditText.AddTextChangedListener(ListenerFactories.TextChanged((text, start, before, count) => { model.GraphName = text.ToString(); }));
            // An index of -1 stands for no selected reading.
            readingSpinner.NothingSelected += delegate { model.SelectedReadingIndex = -1; };
            readingSpinner.ItemSelected += delegate(object sender, AdapterView.ItemSelectedEventArgs e) { model.SelectedReadingIndex = e.Position; };
            
            builder.SetView(dialogView);
            
            builder.SetPositiveButton(Android.Resource.String.Ok, (sender, e) => { CompleteDialog(true); });
            builder.SetNegativeButton(Android.Resource.String.Cancel, (sender, e) => { CompleteDialog(false); });
            
            AlertDialog dialog = builder.Create();
            if (savedInstanceState == null)
            {
                // Request that the soft keyboard show up automatically when the 
                // dialog is shown. We don't do this when recreating the dialog
                // after an orientation change and the like, because it's annoying
                // to the user to have the keyboard appear unexpectedly.
                dialog.Window.SetSoftInputMode(SoftInput.StateVisible);
            }
            return dialog;
        }

        public override void OnStart()
        {
            base.OnStart();
            
            // Runs on every start, including after recreation, so the views always reflect the
            // model even if it changed while the dialog was stopped.
            if (model.GraphName != nameEditText.Text)
            {
                nameEditText.Text = model.GraphName;
            }
            // Restored without animation; only changes that arrive from the model while the dialog
            // is visible animate.
            readingSpinner.SetSelection(model.SelectedReadingIndex, animate: false);

            // Subscribed only after the views are synced, and removed again in OnStop, because the
            // handler touches the views.
            model.PropertyChanged += Model_PropertyChanged;
            UpdateValidState();
        }

        public override void OnStop()
        {
            base.OnStop();
            
            model.PropertyChanged -= Model_PropertyChanged;
        }

        public override void OnDestroyView()
        {
            base.OnDestroyView();
            
            // Views are dropped here because they belong to the destroyed view hierarchy;
            // OnCreateDialog finds them again.
            nameEditText = null;
            readingSpinner = null;
        }

        void Model_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "GraphName":
                    if (nameEditText.Text != model.GraphName)
                    {
                        nameEditText.Text = model.GraphName;
                    }
                    break;
                
                case "SelectedReadingIndex":
                    if (readingSpinner.SelectedItemPosition != model.SelectedReadingIndex)
                    {
                        readingSpinner.SetSelection(model.SelectedReadingIndex, animate: true);
                    }
                    break;
                
                case "IsValid":
                    UpdateValidState();
                    break;
            }
        }

        /// <summary>
        /// Returns false, the same value the Cancel button passes to CompleteDialog.
        /// </summary>
        protected override bool CreateCancelationResult()
        {
            return false;
        }

        private void UpdateValidState()
        {
            // Called from OnStart after base.OnStart has shown the dialog, so the positive button
            // exists by then.
            if (Dialog != null)
            {
                Dialog.JavaCast<AlertDialog>().GetButton((int)DialogButtonType.Positive).Enabled = model.IsValid;
            }
        }

        /// <summary>
        /// Keeps no copy of the names: Count and each item's text are read from model.ReadingNames
        /// on demand.
        /// </summary>
        private class CreateGraphModelReadingsAdapter : SimpleStringAdapter
        {
            private readonly IGraphCreatorModel model;
            
            public CreateGraphModelReadingsAdapter(Activity activity, IGraphCreatorModel model)
                : base(activity)
            {
                this.model = model;
            }

            public override int Count
            {
                get { return model.ReadingNames.Count; }
            }

            public override string GetItemText(int position)
            {
                return model.ReadingNames[position];
            }
        }
    }
}
