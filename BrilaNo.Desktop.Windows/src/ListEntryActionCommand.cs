/*
 * Wraps a list entry's action, or its default action, as an ICommand that can always execute and
 * passes the command parameter, cast to TUIView, to the awaited call.
 */
using System;
using System.Windows.Input;
using BrilaNo.UIModel;

namespace BrilaNo.Desktop.Windows
{
	internal sealed class ListEntryActionCommand<TUIView> : ICommand
	{
		public ListEntryActionCommand(IListEntryActionModel<TUIView> action)
		{
			Action = action;
		}

		public IListEntryActionModel<TUIView> Action { get; }

		/// <summary>
		/// CanExecute never changes, so handlers are dropped rather than stored.
		/// </summary>
		public event EventHandler CanExecuteChanged
		{
			add { }
			remove { }
		}

		public bool CanExecute(object parameter)
		{
			return true;
		}

		/// <summary>
		/// async void fits the ICommand signature while still awaiting the action; the cast throws
		/// if the parameter is not a TUIView.
		/// </summary>
		public async void Execute(object parameter)
		{
			await Action.Run((TUIView)parameter);
		}
	}

	internal sealed class ListEntryDefaultActionCommand<TUIView> : ICommand
	{
		public ListEntryDefaultActionCommand(IListEntry<TUIView> entry)
		{
			Entry = entry;
		}

		public IListEntry<TUIView> Entry { get; }

		public event EventHandler CanExecuteChanged
		{
			add { }
			remove { }
		}

		public bool CanExecute(object parameter)
		{
			return true;
		}

		public async void Execute(object parameter)
		{
			await Entry.DefaultAction((TUIView)parameter);
		}
	}
}
