using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;

namespace BrilaNo.UIModel
{
    /// <summary>
    /// A command offered to a view, such as a menu item.
    /// </summary>
    public interface IUIAction<in TView>
    {
        string Name { get; }

        string ShortName { get; }

        Task Run(TView view);
    }

    /// <summary>
    /// A command on one list entry, such as a context menu item.
    /// </summary>
    public interface IListEntryActionModel<in TView>
    {
        string Name { get; }

        /// <summary>
        /// True for actions that remove something, which views may style or confirm.
        /// </summary>
        bool IsDestructive { get; }

        Task Run(TView view);
    }

    /// <summary>
    /// One row of a grouped list. Implementers that change raise INotifyPropertyChanged too.
    /// </summary>
    public interface IListEntry<TView>
    {
        string Name { get; }

        bool IsEnabled { get; }

        /// <summary>
        /// Run when the entry is tapped or double-clicked.
        /// </summary>
        Task DefaultAction(TView view);

        IReadOnlyList<IListEntryActionModel<TView>> Actions { get; }
    }

    /// <summary>
    /// A titled group of list entries.
    /// </summary>
    public class ListGroup<TView> : INotifyPropertyChanged
    {
        private bool showLoadingIndicator;

        public ListGroup(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public ObservableCollection<IListEntry<TView>> Items { get; } = new ObservableCollection<IListEntry<TView>>();

        /// <summary>
        /// Set while entries of the group are still being looked for.
        /// </summary>
        public bool ShowLoadingIndicator
        {
            get { return showLoadingIndicator; }
            set
            {
                if (showLoadingIndicator != value)
                {
                    showLoadingIndicator = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowLoadingIndicator)));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>
    /// Gives the display name of a choice.
    /// </summary>
    public interface INameSelector<in T>
    {
        string GetName(T item);
    }
}
