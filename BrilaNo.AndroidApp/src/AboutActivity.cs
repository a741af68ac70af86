/*
 * Builds the about screen in code: one padded text view with the app title and the assembly
 * version, plus an up arrow in the action bar that closes the screen.
 */
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using BrilaNo.CommonResources;
using X = BrilaNo.CommonResources.Properties;

namespace BrilaNo.AndroidApp
{
    /// <summary>
    /// Shows the app's name and version.
    /// </summary>
    [Activity]
    class AboutActivity : Activity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            this.Title = X.Resources.About;
            var text = new TextView(this);
            // Converts 16 density-independent pixels to physical pixels. At density 2.0 the
            // padding is 32 px.
            var padding = (int)(16 * this.Resources.DisplayMetrics.Density);
            text.SetPadding(padding, padding, padding, padding);
            text.Text = Constants.AppTitle + "\n" + typeof(AboutActivity).Assembly.GetName().Version;
            this.SetContentView(text);
            this.ActionBar.SetDisplayHomeAsUpEnabled(true);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            // The up arrow finishes this activity. Any other item goes to the base handler.
            if (item.ItemId == Android.Resource.Id.Home)
            {
                this.Finish();
                return true;
            }
            return base.OnOptionsItemSelected(item);
        }
    }
}
