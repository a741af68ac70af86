using System;

namespace Calrira.UsbTmc
{
    internal static class SessionExtensions
{
	/// <summary>
	/// Runs body with the session's timeout set to ms, then puts the previous timeout back.
	/// </summary>
	public static T WithTimeout<T>(this ISession session, int ms, Func<T> body)
	{
		uint previous = session.Timeout;
		session.Timeout = (uint)ms;
		try
		{
			return body();
		}
		finally
		{
			session.Timeout = previous;
		}
	}
}
}
