/*
 * Event data carrying a fragment to be shown, plus a flag marking whether that fragment is a
 * graph.
 */
using System;
using Android.App;

namespace BrilaNo.AndroidApp
{
	public class LoadFragmentRequestEventArgs : EventArgs
	{
		public LoadFragmentRequestEventArgs(Fragment fragment, bool isGraph)
		{
			this.Fragment = fragment;
			this.IsGraph = isGraph;
		}

		public Fragment Fragment { get; }
		public bool IsGraph { get; }
	}
}
