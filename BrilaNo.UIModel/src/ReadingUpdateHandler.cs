using Calrira.SensorLibrary;
using Nito.AsyncEx;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BrilaNo.UIModel
{
    /// <summary>
    /// Producer/consumer: a background task reads the sensor and queues each batch, while
    /// UpdateHandler logs and shows them in order under one AsyncMonitor.
    /// </summary>
    abstract class ReadingUpdateHandler
    {
        protected Queue<IReadOnlyList<ReadingResult>> UnhandledResults { get; } =
            new Queue<IReadOnlyList<ReadingResult>>();

        private readonly ILogHandler logHandler;

        private readonly SensorBase sensor;

        public ReadingUpdateHandler(
            ILogHandler logHandler,
            SensorBase sensor)
        {
            this.logHandler = logHandler;
            this.sensor = sensor;
        }

        public void Launch()
        {
            Task.Run(async () =>
            {
                try
                {
                    while (!this.sensor.IsDisposed)
                    {
                        await this.TakeReading();
                        await Task.Yield();
                    }
                }
                finally
                {
                    // Final pulse wakes a waiting consumer once reading ends, after the sensor is
                    // disposed or when a read fails (as one in flight during disposal does).
                    using (await this.monitor.EnterAsync())
                    {
                        this.readingEnded = true;
                        this.monitor.Pulse();
                    }
                }
            });
            // Fire-and-forget; the consumer loop runs on the caller's context.
            this.UpdateHandler();
        }

        private readonly AsyncMonitor monitor = new AsyncMonitor();

        private async Task TakeReading()
        {
            if (this.sensor.IsDisposed) { return; }

            var listReadings =
                await this.sensor.ReadValues();

            using (await this.monitor.EnterAsync())
            {
                UnhandledResults.Enqueue(listReadings);
                this.monitor.Pulse();
            }
        }

        bool invalidateReadings;

        bool readingEnded;

        /// <summary>
        /// Drops queued readings and flags invalidation so a batch read before the action is not
        /// logged once it runs.
        /// </summary>
        public async Task RunQueueInvalidatingAction(Func<Task> func)
        {
            using (await this.monitor.EnterAsync())
            {
                while (UnhandledResults.Count > 0)
                {
                    UnhandledResults.Dequeue();
                }
                invalidateReadings = true;
            };

            await func();
        }

        private async void UpdateHandler()
        {
            await this.UpdateHandlerLoop();
            await this.ReadingsStopped();
        }

        private async Task UpdateHandlerLoop()
        {
            IReadOnlyList<ReadingResult> results = null;

            try
            {
                // Ends once the reading loop ends: it pulses the monitor a last time.
                while (!this.sensor.IsDisposed && !this.readingEnded)
                {
                    results = null;

                    using (await this.monitor.EnterAsync())
                    {
                        if (UnhandledResults.Count > 0)
                        {
                            results = UnhandledResults.Dequeue();
                        }

                        // A null batch or an invalidated one is skipped; the flag is cleared so
                        // later readings log normally.
                        if (results == null || invalidateReadings)
                        {
                            invalidateReadings = false;
                        }
                        else
                        {
                            await this.LogResults(results);
                            await this.ReadingsAvailable(results);
                        }

                        // Waits only when nothing is left queued; WaitAsync releases the monitor
                        // so the producer can enqueue and pulse.
                        if ((results == null || invalidateReadings) &&
                            this.UnhandledResults.Count == 0)
                        {
                            await this.monitor.WaitAsync();
                        }
                    }

                    await Task.Yield();
                }

            }
            finally
            {
                // Nothing to stop here: the sensor has no running read to cancel, and the reading
                // loop in Launch ends by itself once the sensor is disposed.
            }
        }

        protected abstract Task ReadingsAvailable(IReadOnlyList<ReadingResult> readingResults);

        protected abstract Task ReadingsStopped();

        protected abstract Task LogResults(IReadOnlyList<ReadingResult> results);

        public abstract Task StartLogging(LoggingOptions loggingOptions);

        public abstract Task StopLogging();
    }
}
