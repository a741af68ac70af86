/*
 * Turns .NET delegates into the Java listener objects that Android expects for dialog clicks and
 * text changes. Each private class derives from Java.Lang.Object so it can cross into Java. It
 * stores the delegates given to its constructor and forwards each callback to them. The public
 * factory methods are the only way to create these listeners.
 */
using System;
using Android.Content;
using Android.Text;
using Java.Lang;

namespace BrilaNo.AndroidApp
{
	static class ListenerFactories
	{
		class DialogInterfaceOnClickListener : Java.Lang.Object, IDialogInterfaceOnClickListener
		{
			private readonly Action<IDialogInterface, int> method;
			public DialogInterfaceOnClickListener(Action<IDialogInterface, int> method)
			{
				this.method = method;
			}

			public void OnClick(IDialogInterface dialog, int which)
			{
				this.method(dialog, which);
			}
		}

		class TextWatcher : Java.Lang.Object, Android.Text.ITextWatcher
		{
			private readonly Action<ICharSequence, int, int, int> onTextChanged;
			private readonly Action<ICharSequence, int, int, int> beforeTextChanged;
			private readonly Action<IEditable> afterTextChanged;

			public TextWatcher(
				Action<ICharSequence, int, int, int> onTextChanged,
				Action<ICharSequence, int, int, int> beforeTextChanged,
				Action<IEditable> afterTextChanged)
			{
				this.onTextChanged = onTextChanged;
				this.beforeTextChanged = beforeTextChanged;
				this.afterTextChanged = afterTextChanged;
			}

			/// <summary>
			/// Each callback is optional: a null delegate makes the matching event a no-op, so
			/// callers pass only the ones they need.
			/// </summary>
			public void OnTextChanged(ICharSequence s, int start, int before, int count)
			{
				if(this.onTextChanged != null)
				{
					this.onTextChanged(s, start, before, count);
				}
			}

			public void BeforeTextChanged(ICharSequence s, int start, int count, int after)
			{
				if(this.beforeTextChanged != null)
				{
					this.beforeTextChanged(s, start, count, after);
				}
			}

			public void AfterTextChanged(IEditable s)
			{
				if(this.afterTextChanged != null)
				{
					this.afterTextChanged(s);
				}
			}
		}

		public static IDialogInterfaceOnClickListener DialogOnClick(Action<IDialogInterface, int> method)
		{
			return new DialogInterfaceOnClickListener(method);
		}

		/// <summary>
		/// All three callbacks default to null, so for example TextChanged(afterTextChanged: s
		/// =&gt; ...) reacts only after each edit.
		/// </summary>
		public static ITextWatcher TextChanged(
			Action<ICharSequence, int, int, int> onTextChanged = null,
			Action<ICharSequence, int, int, int> beforeTextChanged = null,
			Action<IEditable> afterTextChanged = null)
		{
			return new TextWatcher(onTextChanged, beforeTextChanged, afterTextChanged);
		}
	}
}
