using BrilaNo.UIModel;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BrilaNo.AndroidApp
{
    /// <summary>
    /// The title row of a list group; it is disabled and has no actions.
    /// </summary>
    public sealed class ListEntryHeader<TView> : IListEntry<TView>
    {
        public ListEntryHeader(ListGroup<TView> group)
        {
            this.Group = group;
        }

        public ListGroup<TView> Group { get; }

        public string Name => this.Group.Name;

        public bool IsEnabled => false;

        public IReadOnlyList<IListEntryActionModel<TView>> Actions { get; } = new IListEntryActionModel<TView>[0];

        public Task DefaultAction(TView view) => Task.CompletedTask;
    }
}
