/*
 * Shows one sensor's screen, with a drawer fragment built over the sensor model. The fragment is
 * created once, on the first service connection, from the intent's extra in the service's store;
 * after a recreation it is found again by its tag. The activity copies the fragment's title
 * whenever it changes and closes the drawer on the fragment's CloseDrawer event. The home button
 * toggles the drawer.
 */
using Android.App;
using Android.OS;
using Android.Support.V4.Widget;
using Android.Views;
using System.ComponentModel;

namespace BrilaNo.AndroidApp
{
    /// <summary>
    /// The sensor screen: the panels of the sensor, with SensorNavigationFragment in the drawer.
    /// The sensor model comes through the sensor service's object store under SensorModelExtra.
    /// </summary>
    [Activity]
    public class SensorActivity : SensorServiceConnectableActivity
    {
        public const string SensorModelExtra = "SensorModel";
        private const string NavigationFragmentTag = "navigationfragment";

        private DrawerLayout drawerLayout;
        private SensorNavigationFragment navigationFragment;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            this.SetContentView(Resource.Layout.sensor);
            this.drawerLayout = this.FindViewById<DrawerLayout>(Resource.Id.sensor_drawer_layout);
            this.ActionBar.SetDisplayHomeAsUpEnabled(true);
            // On a first start no fragment exists yet; it is made in OnServiceConnected, because
            // taking the model needs the binder.
            if (savedInstanceState != null)
            {
                // The fragment is retained, so it comes back with the activity.
                this.SetNavigationFragment((SensorNavigationFragment)this.FragmentManager.FindFragmentByTag(NavigationFragmentTag));
            }
        }

        public override void OnServiceConnected(ISensorServiceBinder binder)
        {
            base.OnServiceConnected(binder);
            // A fragment already exists when OnCreate restored it or the service connected before,
            // so the extra is not read a second time.
            if (this.navigationFragment != null)
            {
                return;
            }
            IAndroidSensorModel sensor;
            try
            {
                sensor = this.Intent.TakeObjectExtra<IAndroidSensorModel>(SensorModelExtra, binder);
            }
            catch (DataStoreValueNotFoundException)
            {
                // Started again without its sensor, for example after the app was restarted.
                this.Finish();
                return;
            }
            this.SetNavigationFragment(new SensorNavigationFragment(sensor));
            // Added under the tag so that a recreated activity can look the fragment up in
            // OnCreate.
            this.FragmentManager.BeginTransaction().Add(Resource.Id.drawer_frame, this.navigationFragment, NavigationFragmentTag).Commit();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // Unhooks both handlers so that the retained fragment no longer holds this destroyed
            // activity.
            this.SetNavigationFragment(null);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            // The up arrow enabled in OnCreate toggles the drawer instead of navigating; returning
            // true consumes the press.
            if (item.ItemId == Android.Resource.Id.Home)
            {
                if (this.drawerLayout.IsDrawerOpen((int)GravityFlags.Start))
                {
                    this.drawerLayout.CloseDrawers();
                }
                else
                {
                    this.drawerLayout.OpenDrawer((int)GravityFlags.Start);
                }
                return true;
            }
            return base.OnOptionsItemSelected(item);
        }

        /// <summary>
        /// Moves both event handlers from the old fragment to the new one and takes over the new
        /// fragment's current title; passing null only unhooks.
        /// </summary>
        private void SetNavigationFragment(SensorNavigationFragment fragment)
        {
            if (this.navigationFragment != null)
            {
                this.navigationFragment.PropertyChanged -= this.NavigationFragment_PropertyChanged;
                this.navigationFragment.CloseDrawer -= this.NavigationFragment_CloseDrawer;
            }
            this.navigationFragment = fragment;
            if (fragment != null)
            {
                fragment.PropertyChanged += this.NavigationFragment_PropertyChanged;
                fragment.CloseDrawer += this.NavigationFragment_CloseDrawer;
                this.TitleFormatted = fragment.FormattedTitle;
            }
        }

        private void NavigationFragment_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only title changes are copied; other property changes of the fragment are ignored.
            if (e.PropertyName == nameof(SensorNavigationFragment.FormattedTitle))
            {
                this.TitleFormatted = this.navigationFragment.FormattedTitle;
            }
        }

        private void NavigationFragment_CloseDrawer(object sender, System.EventArgs e)
        {
            this.drawerLayout.CloseDrawers();
        }
    }
}
