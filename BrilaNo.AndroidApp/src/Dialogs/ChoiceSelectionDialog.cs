/*
 * Two list dialogs that let the user pick one item of choices, showing each item through
 * nameSelector. They complete the caller's task with Option.Some of the picked item, or with
 * Option.None when cancelled. ChoiceSelectionDialog shows a radio-style list with
 * defaultChoiceIndex pre-checked, and ChoiceDialog shows a plain list. In both, a tap completes
 * and dismisses at once, so there is no confirm button.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Calrira.Utilities;

namespace BrilaNo.AndroidApp.Dialogs
{
    class ChoiceSelectionDialog<TChoice>
        : AsyncDialogFragment<Option<TChoice>>
    {
        private readonly string title;
        private readonly IReadOnlyList<TChoice> choices;
        private readonly int defaultChoiceIndex;
        private readonly Func<TChoice, string> nameSelector;

        public ChoiceSelectionDialog(string title, IReadOnlyList<TChoice> choices, int defaultChoiceIndex, Func<TChoice, string> nameSelector, TaskCompletionSource<Option<TChoice>> resultPromise)
            : base(resultPromise)
        {
            this.title = title;
            this.choices = choices;
            this.defaultChoiceIndex = defaultChoiceIndex;
            this.nameSelector = nameSelector;
        }

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            var builder = new AlertDialog.Builder(Activity);
            builder.SetTitle(this.title);

            // Names are projected in list order, so the clicked position which indexes straight
            // back into choices; for example a tap on the third row yields choices[2]. A
            // defaultChoiceIndex of -1 leaves no row checked.
            builder.SetSingleChoiceItems(this.choices.Select(this.nameSelector).ToArray(), this.defaultChoiceIndex,
                ListenerFactories.DialogOnClick((IDialogInterface dlg, int which) =>
                {
                    if (this.choices != null)
                        this.CompleteDialog(Option.Some(this.choices[which]));
                }));

            return builder.Create();
        }

        /// <summary>
        /// Back or outside-touch cancellation yields None, so callers can tell no choice apart from
        /// a chosen item.
        /// </summary>
        protected override Option<TChoice> CreateCancelationResult() => Option.None<TChoice>();
    }

    class ChoiceDialog<TChoice>
        : AsyncDialogFragment<Option<TChoice>>
    {
        private readonly string title;
        private readonly IReadOnlyList<TChoice> choices;
        private readonly Func<TChoice, string> nameSelector;

        public ChoiceDialog(string title, IReadOnlyList<TChoice> choices, Func<TChoice, string> nameSelector, TaskCompletionSource<Option<TChoice>> resultPromise)
            : base(resultPromise)
        {
            this.title = title;
            this.choices = choices;
            this.nameSelector = nameSelector;
        }

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            var builder = new AlertDialog.Builder(Activity);
            builder.SetTitle(this.title);

            // Same click-to-complete flow as above, but without a pre-checked row.
            builder.SetItems(this.choices.Select(this.nameSelector).ToArray(),
                ListenerFactories.DialogOnClick((IDialogInterface dlg, int which) => this.CompleteDialog(Option.Some(this.choices[which]))));

            return builder.Create();
        }

        protected override Option<TChoice> CreateCancelationResult() => Option.None<TChoice>();
    }
}
