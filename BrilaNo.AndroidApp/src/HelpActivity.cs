/*
 * Shows the bundled help pages in a WebView with JavaScript and DOM storage on and form and
 * password saving off. The start page is loaded only on a fresh start; after recreation the page
 * and its history come back through the saved-state bundle. The Back key steps back through the
 * page history before leaving, and the up button closes the activity.
 */
using System;
using Android.App;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Webkit;

namespace BrilaNo.AndroidApp
{
	[Activity]
	class HelpActivity : Activity
	{
		private WebView helpViewer;

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			this.SetContentView(Resource.Layout.Help);

			this.helpViewer = this.FindViewById<WebView>(Resource.Id.webView);
			this.helpViewer.Settings.JavaScriptEnabled = true;
			this.helpViewer.Settings.JavaScriptCanOpenWindowsAutomatically = true;
			this.helpViewer.Settings.SaveFormData = false;
			this.helpViewer.Settings.SavePassword = false;
			this.helpViewer.Settings.DomStorageEnabled = true;

			this.helpViewer.SetWebChromeClient(new WebChromeClient());
			// Setting a WebViewClient keeps link navigation inside this WebView instead of handing
			// the URL to another app.
			this.helpViewer.SetWebViewClient(new WebViewClient());

			// A non-null bundle means OnRestoreInstanceState will bring back the earlier page, so
			// the start page is loaded only when there is none.
			if(savedInstanceState == null)
			{
				this.helpViewer.LoadUrl("file:///android_asset/help/index.htm");
			}

			this.ActionBar.SetDisplayHomeAsUpEnabled(true);
		}
		protected override void OnRestoreInstanceState(Bundle savedInstanceState)
		{
			base.OnRestoreInstanceState(savedInstanceState);
			this.helpViewer.RestoreState(savedInstanceState);
		}
		protected override void OnSaveInstanceState(Bundle outState)
		{
			base.OnSaveInstanceState(outState);
			this.helpViewer.SaveState(outState);
		}

		public override bool OnOptionsItemSelected(IMenuItem item)
		{
			//see http://stackoverflow.com/a/26684315

			if(item.ItemId == Android.Resource.Id.Home)
			{
                this.Finish();
				return true;
			}
			return base.OnOptionsItemSelected(item);
		}

		public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
		{
			//see http://stackoverflow.com/a/4465143

			if (e.Action == KeyEventActions.Down
			    && keyCode == Keycode.Back
			    && this.helpViewer.CanGoBack())
			{
				this.helpViewer.GoBack();
				return true;
			}

			return base.OnKeyDown(keyCode, e);
			
		}
	}
}
