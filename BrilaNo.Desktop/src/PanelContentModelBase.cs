/*
 * Abstract base that adds a menu list to panel content; subclasses supply the menus and the
 * visitor dispatch.
 */
using System.Collections.Generic;
using BrilaNo.UIModel;

namespace BrilaNo.Desktop
{
	internal abstract class PanelContentModelBase : IPanelContentModel
	{
		public abstract IReadOnlyList<IDesktopMenuItem> Menus { get; }
		public abstract TResult Visit<TResult>(IPanelContentModelVisitor<TResult> visitor);
	}
}
