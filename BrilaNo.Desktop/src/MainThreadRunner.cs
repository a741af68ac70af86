/*
 * Runs actions on the synchronization context that was captured when the runner was constructed.
 */
using System;
using System.Threading.Tasks;
using Calrira.SensorLibrary.Desktop;

namespace BrilaNo.Desktop
{
	internal sealed class MainThreadRunner : IMainThreadRunner
	{
		public Task InvokeAsync(Action action)
		{
			var task = new Task(action);
			task.Start(scheduler);
			return task;
		}

		/// <summary>
		/// Throws if there is no current synchronization context when the runner is constructed.
		/// </summary>
		private readonly TaskScheduler scheduler = TaskScheduler.FromCurrentSynchronizationContext();
	}
}
