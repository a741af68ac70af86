using Android.App;
using Android.OS;

namespace BrilaNo.AndroidApp
{
    /// <summary>
    /// Adds the fragment from CreateFragment once the sensor service connects, and delays the
    /// commit when the state has already been saved.
    /// </summary>
    public abstract class ContentActivity : SensorServiceConnectableActivity
    {
        private const string ContentFragmentTag = "contentfragment";
        Fragment contentFragment;
        bool canAddContentFragment;
        bool shouldAddContentFragmentInStart;

        protected abstract Fragment CreateFragment(ISensorServiceBinder binder);

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.content);

            // A newly created activity has no saved state, so commits are allowed.
            canAddContentFragment = true;

            if (savedInstanceState != null)
            {
                // After recreation the fragment manager has already restored the fragment, but
                // through its parameterless constructor, without its model when the process was
                // killed; it is removed, and the service connection adds a new one.
                var restoredFragment = FragmentManager.FindFragmentByTag(ContentFragmentTag);
                if (restoredFragment != null)
                {
                    FragmentManager.BeginTransaction().Remove(restoredFragment).Commit();
                    FragmentManager.ExecutePendingTransactions();
                }
            }
        }

        protected override void OnStart()
        {
            base.OnStart();
            canAddContentFragment = true;
            if (shouldAddContentFragmentInStart)
            {
                // Clears the flag only after adding, so the posted add happens exactly once.
                AddContentFragment();
                shouldAddContentFragmentInStart = false;
            }
        }

        protected override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);
            // Any commit after this point would lose state, so adds are postponed to OnStart.
            canAddContentFragment = false;
        }

        public override void OnServiceConnected(ISensorServiceBinder binder)
        {
            base.OnServiceConnected(binder);

            if (contentFragment == null)
            {
                contentFragment = CreateFragment(binder);
                //Committing directly here may fail if the activity state has already been saved,
                //so the commit is posted to the handler and run later on the GUI thread.
                handler.Post(() =>
                {
                    if (canAddContentFragment)
                    {                       
                        AddContentFragment();
                    }
                    else
                    {
                        //the activity state has been saved and OnStart has not run yet
                        //this can happen when phone goes sleep mode and wakes up
                        shouldAddContentFragmentInStart = true;
                    }                        
                });
            }                
        }

        private void AddContentFragment()
        {
            FragmentManager.BeginTransaction().Add(Resource.Id.content_frame, contentFragment, ContentFragmentTag).Commit();
        }
        /// <summary>
        /// Created on the thread that builds the activity, so posted work runs on the GUI thread.
        /// </summary>
        Handler handler = new Handler();
    }
}
