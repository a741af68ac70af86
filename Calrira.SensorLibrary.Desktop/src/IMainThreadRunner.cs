/*
 * Lets the factories run their event-raising work on a caller-chosen thread and await it.
 */
using System;
using System.Threading.Tasks;

namespace Calrira.SensorLibrary.Desktop
{
	public interface IMainThreadRunner
	{
		Task InvokeAsync(Action action);
	}
}
