/*
 * Holds one shared string used as the log tag.
 */
using Android.Util;
using Calrira.SensorLibrary;

namespace BrilaNo.AndroidApp {
	public static class LogTag {
		public const string Value = "BrilaNo";
	}
}
