using Android.Util;
using System;
using System.Threading.Tasks;

namespace BrilaNo.AndroidApp
{
    /// <summary>
    /// Starts a task from a UI event without awaiting it; a failure is logged instead of ending
    /// the app.
    /// </summary>
    static class RunAsyncContainer
    {
        public static async void RunAsync(Func<Task> action)
        {
            try
            {
                await action();
            }
            catch (Exception ex)
            {
                Log.Error(LogTag.Value, ex.ToString());
            }
        }
    }
}
