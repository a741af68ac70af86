/*
 * Sets this screen's title from the shared resources and, given the service binder, builds a
 * SessionListFragment over the session list of the binder's context model.
 */
using Android.App;
using Android.OS;
using X = BrilaNo.CommonResources.Properties;

namespace BrilaNo.AndroidApp
{
    /// <summary>
    /// The list of stored sessions and presets.
    /// </summary>
    [Activity]
    public class SessionListActivity : ContentActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            this.Title = X.Resources.SessionList;
        }

        protected override Fragment CreateFragment(ISensorServiceBinder binder)
        {
            return new SessionListFragment(binder.ContextModel.SessionList);
        }
    }
}
