/*
 * Shows a titled list of checkable choices and reports which ones are checked. The constructor
 * splits each (choice, initially checked) pair into two parallel collections. The dialog toggles
 * entries in the selections array as the user clicks. OK completes with Some of the checked
 * choices in their original order, and Cancel completes with None.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Support.V4.App;
using BrilaNo.UIModel;
using Calrira.Utilities;
using FragmentManager = Android.Support.V4.App.FragmentManager;

namespace BrilaNo.AndroidApp.Dialogs
{
    class MultipleChoiceSelectionDialog<TChoice> : AsyncDialogFragment<Option<IReadOnlyList<TChoice>>>
    {
        private readonly string title;
        /// <summary>
        /// Indexed in parallel with choices. The same array is handed to the AlertDialog as its
        /// checked states, and the click handler keeps it updated.
        /// </summary>
        private readonly bool[] selections;
        private readonly IReadOnlyList<TChoice> choices;
        private readonly INameSelector<TChoice> nameSelector;
        
        public MultipleChoiceSelectionDialog(
            string title,
            IReadOnlyList<System.Tuple<TChoice, bool>> choices,
            INameSelector<TChoice> nameSelector,
            TaskCompletionSource<Option<IReadOnlyList<TChoice>>> resultPromise)
            : base(resultPromise)
        {
            this.title = title;
            this.choices = choices.Select(pair => pair.Item1).ToList();
            this.selections = choices.Select(pair => pair.Item2).ToArray();
            this.nameSelector = nameSelector;
        }

        public override Android.App.Dialog OnCreateDialog(Android.OS.Bundle savedInstanceState)
        {
            AlertDialog.Builder builder = new AlertDialog.Builder(Activity);

            builder.SetTitle(title);

            builder.SetMultiChoiceItems(
                choices.Select(choice => nameSelector.GetName(choice)).ToArray(),
                selections,
                delegate(object sender, DialogMultiChoiceClickEventArgs e) { selections[e.Which] = e.IsChecked; });
            
            // The lazy SelectedChoices sequence is copied into a list here. An OK with nothing
            // checked yields Some of an empty list, distinct from the None that Cancel gives.
            builder.SetPositiveButton(Android.Resource.String.Ok, (sender, e) => { CompleteDialog(Option.Some((IReadOnlyList<TChoice>)SelectedChoices().ToList())); });
            builder.SetNegativeButton(Android.Resource.String.Cancel, (sender, e) => { CompleteDialog(Option.None<IReadOnlyList<TChoice>>()); });

            return builder.Create();
        }

        /// <summary>
        /// Walks both parallel collections by index and yields each checked choice in its original
        /// order.
        /// </summary>
        private IEnumerable<TChoice> SelectedChoices()
        {
            for (int i = 0; i < choices.Count; i++)
            {
                if (selections[i])
                {
                    yield return choices[i];
                }
            }
        }

        /// <summary>
        /// Returns None, the same result as the Cancel button.
        /// </summary>
        protected override Option<IReadOnlyList<TChoice>> CreateCancelationResult()
        {
            return Option.None<IReadOnlyList<TChoice>>();
        }
    }
}
