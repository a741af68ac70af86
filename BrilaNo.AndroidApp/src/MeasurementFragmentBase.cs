/*
 * Abstract common base for measurement fragments; it adds nothing to Fragment itself.
 */
using Android.App;

namespace BrilaNo.AndroidApp
{
	public abstract class MeasurementFragmentBase : Fragment
	{
		protected MeasurementFragmentBase()
		{
		}
	}
}
