/*
 * Shows each kind of modal WPF dialog over an owner window and returns its outcome as a task that
 * is already complete, since ShowDialog blocks until the dialog closes. Every method builds a
 * dialog, sets its DataContext to a view model or to the caller's model, and waits in ShowDialog.
 * The editor methods return only whether the user accepted. The selection methods map the user's
 * picks back to the caller's choice objects by position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using BrilaNo.UIModel;
using Calrira.Utilities;

namespace BrilaNo.Desktop.Windows
{
	static class DialogHelper
	{
		/// <summary>
		/// Names are listed in the same order as choices, so the view model's selected index maps
		/// straight back into choices. defaultIndex preselects an entry, and None is returned
		/// unless the dialog is accepted.
		/// </summary>
		public static Task<Option<TChoice>> ShowChoiceSelectionDialog<TChoice>(
			Window owner,
			string title,
			IReadOnlyList<TChoice> choices,
			int defaultIndex,
			INameSelector<TChoice> nameSelector)
		{
			var viewModel = new ChoiceDialogViewModel()
			{
				Title = title,
				Choices = choices.Select(nameSelector.GetName).ToList(),
				ChoiceSelectedIndex = defaultIndex
			};

			var dialog = new DropdownDialog()
			{
				DataContext = viewModel,
				Owner = owner
			};

			// ShowDialog returns bool?, so both false and null count as cancelled.
			var dialogResult = dialog.ShowDialog() == true;

			if (dialogResult)
			{
				return Task.FromResult(Option.Some(choices[viewModel.ChoiceSelectedIndex]));
			}

			return Task.FromResult(Option.None<TChoice>());
		}

		/// <summary>
		/// Returns true only when the dialog closes accepted; the other editor methods below follow
		/// the same pattern.
		/// </summary>
		public static Task<bool> ShowPropertyEditorDialog(Window owner, IPropertyEditorModel model)
		{
			var dialog = new PropertyEditorDialog()
			{
				DataContext = model,
				Owner = owner
			};

			return Task.FromResult(dialog.ShowDialog() == true);
		}

		/// <summary>
		/// Each tuple holds a choice and whether it starts checked. On accept, view model entries
		/// are zipped with choices by position and only the checked ones are kept; for
		/// (A,true),(B,false),(C,true), if the user unchecks A and checks B, the result is [B, C].
		/// </summary>
		public static Task<Option<IReadOnlyList<TChoice>>> ShowMultiChoiceSelectionDialog<TChoice>(Window owner, string title, IReadOnlyList<Tuple<TChoice, bool>> choices, INameSelector<TChoice> nameSelector)
		{
			var viewModel = new MultiChoiceDialogViewModel()
			{
				Title = title,
				Choices = choices.Select(choice =>
				{
					return new MultiChoiceDialogViewModelChoice
					{
						IsChecked = choice.Item2,
						Text = nameSelector.GetName(choice.Item1)
					};
				}).ToList()
			};

			var dialog = new MultiChoiceDialog()
			{
				DataContext = viewModel,
				Owner = owner
			};

			var dialogResult = dialog.ShowDialog() == true;

			if (dialogResult)
			{
				return Task.FromResult(Option.Some<IReadOnlyList<TChoice>>(
					viewModel.Choices
					.Zip(choices, (vmChoice, choice) => new { vmChoice, choice })
					.Where(pair => pair.vmChoice.IsChecked)
					.Select(pair => pair.choice.Item1)
					.ToList()));
			}

			return Task.FromResult(Option.None<IReadOnlyList<TChoice>>());
		}

		public static Task<bool> ShowSavePresetDialog(Window owner, ISavePresetHandlerModel model)
		{
			var dialog = new SavePresetDialog()
			{
				DataContext = model,
				Owner = owner
			};

			return Task.FromResult(dialog.ShowDialog() == true);
		}

		/// <summary>
		/// The text is shown modally and the dialog's return value is ignored, so callers get no
		/// result.
		/// </summary>
		public static void ShareText(Window owner, string title, string text)
		{
			var viewModel = new ShareTextViewModel()
			{
				Title = title,
				Text = text
			};

			var dialog = new ShareTextDialog()
			{
				Owner = owner,
				DataContext = viewModel
			};
			dialog.ShowDialog();
		}

		public static Task<bool> ShowNumericValueEditorDialog(Window owner, INumericValueEditorModel model)
		{
			var dialog = new NumericValueEditorDialog()
			{
				DataContext = model,
				Owner = owner
			};

			return Task.FromResult(dialog.ShowDialog() == true);
		}

		public static Task<bool> ShowStringValueEditorDialog(Window owner, IStringValueEditorModel model)
		{
			var dialog = new StringValueEditorDialog()
			{
				DataContext = model,
				Owner = owner
			};

			return Task.FromResult(dialog.ShowDialog() == true);
		}

		public static Task<UnitSelectionResult> ShowUnitSelectionEditorDialog(Window owner, IUnitSelectionEditorModel model)
		{
			var dialog = new UnitSelectionEditorDialog()
			{
				DataContext = model,
				Owner = owner
			};

			// Three outcomes are possible: accepted with UseForAll set gives SettingUpdatedForAll,
			// accepted without it gives SettingUpdatedForThisReading, and false or null gives
			// Canceled.
			var dialogResult = dialog.ShowDialog();

			if (dialogResult == true)
			{
				if (dialog.UseForAll)
				{
					return Task.FromResult(UnitSelectionResult.SettingUpdatedForAll);
				}
				else
				{
					return Task.FromResult(UnitSelectionResult.SettingUpdatedForThisReading);
				}
			}

			return Task.FromResult(UnitSelectionResult.Canceled);
		}

		public static Task<bool> ShowScaleEditorDialog(Window owner, IScaleEditorModel model)
		{
			var dialog = new ScaleEditorDialog()
			{
				DataContext = model,
				Owner = owner
			};

			return Task.FromResult(dialog.ShowDialog() == true);
		}

		public static Task<bool> ShowGraphCreatorDialog(Window owner, IGraphCreatorModel model)
		{
			var dialog = new GraphCreatorDialog()
			{
				DataContext = model,
				Owner = owner
			};

			return Task.FromResult(dialog.ShowDialog() == true);
		}

		public static Task<bool> ShowLoggingOptionsEditorDialog(Window owner, ILoggingOptionsEditorModel model)
		{
			var dialog = new LoggingOptionsEditorDialog()
			{
				DataContext = model,
				Owner = owner
			};

			return Task.FromResult(dialog.ShowDialog() == true);
		}
	}
}
