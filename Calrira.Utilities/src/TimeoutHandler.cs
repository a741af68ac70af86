using System.Diagnostics;

namespace Calrira.Utilities
{
    /// <summary>Tells whether a given time has passed since it was made.</summary>
    public class TimeoutHandler
    {
        private readonly Stopwatch stopwatch = Stopwatch.StartNew();
        private readonly int milliseconds;

        public TimeoutHandler(int milliseconds)
        {
            this.milliseconds = milliseconds;
        }

        public bool HasTimedout => stopwatch.ElapsedMilliseconds >= milliseconds;
    }
}
