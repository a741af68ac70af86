/*
 * Maps a reading status to a text colour and wraps text so that it is drawn in that colour. A
 * normal or missing status leaves the text uncoloured.
 */
using System;
using Android.Graphics;
using Android.Text;
using Android.Text.Style;
using BrilaNo.UIModel;
using Java.Lang;

namespace BrilaNo.AndroidApp
{
	static class Helpers
	{
		public static Color? ColorForStatus(StatusModel? status)
		{
			switch(status)
			{
				case null:
				case StatusModel.Normal:
					return null;
				case StatusModel.Warning:
					return Color.Yellow;
				case StatusModel.Critical:
					return Color.Red;
				// Any status value without its own case is shown in red, like Critical.
				default:
					return Color.Red;
				
			}
		}

		public static ICharSequence ColorStringForStatus(StatusModel? status, string text)
		{
			var color = Helpers.ColorForStatus(status);
			if(!color.HasValue)
			{
				return new Java.Lang.String(text);
			}

			var result = new SpannableString(text);
			result.SetSpan(new ForegroundColorSpan(color.Value), 0, text.Length, SpanTypes.InclusiveExclusive);
			return result;
		}
	}
}
