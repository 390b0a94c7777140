/*
 * Runs the service's main loop plus a drain for file updates that only one caller runs at a time.
 * Run keeps taking the oldest item from Schedule and running it. When Schedule is empty, Run
 * refills it with a fixed set of tasks, some switched on by the runReports and
 * runBackgroundWorkers settings, and then waits. Whenever Updates holds items, Run hands
 * RunUpdates to the hosting environment, where a per-process mutex lets only one drain run at
 * once.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using System.Diagnostics;
using System.Web.Configuration;
using System.Web.Hosting;
namespace WebService.Workers
{
    public class Startup
    {
        internal static readonly WorkItemSchedule Schedule = new WorkItemSchedule();
        internal static readonly WorkItemSchedule Updates = new WorkItemSchedule();
        private static readonly Stopwatch sw = new Stopwatch();
        public static async Task Run(CancellationToken cancellationToken)
        {
            Debug.WriteLine("Startup.Run");
            sw.Start();
            // The settings are read once per Run; "true" or "1", in any letter case, switches on
            // the related tasks.
            string runReports = (WebConfigurationManager.AppSettings["runReports"] ?? "").ToLower();
            string runBackgroundWorkers = (WebConfigurationManager.AppSettings["runBackgroundWorkers"] ?? "").ToLower();
            while (!cancellationToken.IsCancellationRequested)
            {
                // This fires on every pass while items remain, so several RunUpdates calls can be
                // queued; the mutex makes the extra calls return at once.
                if (Updates.Any())
                {
                    //start new background tasks as long as updates are queued
                    HostingEnvironment.QueueBackgroundWorkItem(RunUpdates);
                }
                if (!cancellationToken.IsCancellationRequested)
                {
                    if (Schedule.TryDequeue(out WorkItem task))
                    {
                        task.Run();
                        //only sleep when time since last sleep is over 5 milliseconds
                        if (sw.ElapsedMilliseconds > 5)
                        {
                            await Sleep(cancellationToken);
                        }
                    }
                    else
                    {
                        // Enqueue order sets run order, because each new WorkItem gets a higher
                        // Seq; with both settings on, UpdateWebService runs first and
                        // RunBackgroundWorker runs last.
                        Schedule.Enqueue(new Tasks.UpdateWebService());
                        Schedule.Enqueue(new Tasks.UpdateStoredProcedures());
                        if (runReports == "true" || runReports == "1") Schedule.Enqueue(new Tasks.UpdateReports());
                        if (runBackgroundWorkers == "true" || runBackgroundWorkers == "1") Schedule.Enqueue(new Tasks.UpdateBackgroundWorkers());
                        if (runReports == "true" || runReports == "1") Schedule.Enqueue(new Tasks.LoadHighAvailabilityReports());
                        if (runReports == "true" || runReports == "1") Schedule.Enqueue(new Tasks.RunReport());
                        if (runBackgroundWorkers == "true" || runBackgroundWorkers == "1") Schedule.Enqueue(new Tasks.RunBackgroundWorker());
                        await Sleep(cancellationToken);
                    }
                }
            }
        }
        public static Task RunUpdates(CancellationToken cancellationToken)
        {
            int processId = Process.GetCurrentProcess().Id;
            using (Mutex mtx = new Mutex(false, typeof(Startup).FullName + ".RunUpdates." + processId))
            {
                // With a zero timeout, this returns false at once when another thread owns the
                // mutex, and the call ends without draining.
                if (!mtx.WaitOne(TimeSpan.Zero, true)) return Task.FromResult(0);
                try
                {
                    // only one of these is allowed to run at a time
                    Debug.WriteLine("RunUpdates");
                    while (Updates.Any())
                    {
                        if (Updates.TryDequeue(out WorkItem task))
                        {
                            task.Run();
                        }
                    }
                }
                finally
                {
                    mtx.ReleaseMutex();
                }
            }
            return Task.FromResult(0);
        }
        private static async Task Sleep(CancellationToken cancellationToken)
        {
            // If cancellation happens during the delay, a TaskCanceledException ends Run. The
            // restart resets the 5 ms measure: for example, after a 2 ms task the next item runs
            // at once, but once 6 ms have passed the loop waits 300 ms.
            await Task.Delay(TimeSpan.FromMilliseconds(300), cancellationToken);
            sw.Restart();
        }
    }
}
