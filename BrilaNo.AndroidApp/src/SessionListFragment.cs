/*
 * List fragment for sessions. It shows the model's grouped entries through ListFragmentBase,
 * passes itself as the view to entry actions, and adds an options menu item whose title and
 * behaviour come from the model's import action.
 */
using Android.Views;
using BrilaNo.UIModel;
using System.Collections.ObjectModel;

namespace BrilaNo.AndroidApp
{
    public class SessionListFragment : ListFragmentBase<ISessionListView<IAndroidSensorModel>>
    {
        readonly ISessionListModel<IAndroidSensorModel> model;

        public SessionListFragment(ISessionListModel<IAndroidSensorModel> model)
        {
            this.model = model;
        }

        /// <summary>
        /// For the fragment manager's restore; ContentActivity replaces such a fragment.
        /// </summary>
        public SessionListFragment()
        {
        }

        public override void OnCreate(Android.OS.Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // Without this call, OnCreateOptionsMenu is not invoked for the fragment.
            SetHasOptionsMenu(true);
        }

        public override void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater)
        {
            inflater.Inflate(Resource.Menu.sessionlist, menu);
            // The title comes from the model after inflation and overrides any title in the menu
            // resource.
            menu.FindItem(Resource.Id.menu_sessionlist_importsession).SetTitle(model.ImportSessionsAction.Name);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case Resource.Id.menu_sessionlist_importsession:
                    // The fragment passes itself as the view to the import action, just as ToView
                    // does for list actions.
                    model.ImportSessionsAction.Run(this);
                    return true;
                default:
                    break;
            }
            // Other items go to the base class, which returns false so the activity or other
            // fragments can handle them.
            return base.OnOptionsItemSelected(item);
        }

        protected override ISessionListView<IAndroidSensorModel> ToView() => this;

        protected override ObservableCollection<ListGroup<ISessionListView<IAndroidSensorModel>>> Entries
        {
            get => model.Entries;
        }
    }
}
