using System;
using System.Threading.Tasks;

namespace Calrira.Utilities
{
    public static class TaskExtensions
    {
        /// <summary>Completes as the task does, or throws TimeoutException once the time has passed.</summary>
        public static async Task TimeoutAfter(this Task task, int milliseconds)
        {
            if (await Task.WhenAny(task, Task.Delay(milliseconds)) != task)
            {
                throw new TimeoutException();
            }
            await task;
        }

        public static async Task<T> TimeoutAfter<T>(this Task<T> task, int milliseconds)
        {
            await ((Task)task).TimeoutAfter(milliseconds);
            return await task;
        }
    }
}
