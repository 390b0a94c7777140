/*
 * Polls the background worker queue. Each Run takes at most one item, builds the worker it names,
 * and gives that worker JSON parameters plus database access bound to the item's session. Run then
 * enqueues a fresh RunBackgroundWorker on Startup.Schedule, so the queue is checked again on the
 * next scheduler pass. If building or running the worker fails, an error row is written and the
 * item is marked Failed; otherwise it is marked Complete.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.IO;
using System.Diagnostics;
using System.Web.Configuration;
using System.Web.Hosting;

using WebService.Workers.BackgroundWorkers;

namespace WebService.Workers.Tasks
{
    /// <summary>
    /// Class used to perform a background task.
    /// </summary>
    class RunBackgroundWorker : WorkItem
    {
        public override void Run()
        {
            var prevCurrentDir = Directory.GetCurrentDirectory();
            var currentDir = Path.GetTempPath();
            try
            {
                // The current directory is process-wide, so relative paths used by the worker
                // resolve under the temp folder while it runs. The catch swallows errors, so the
                // restore below still runs.
                Directory.SetCurrentDirectory(currentDir);
                RunActual();
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLine(ex);
            }
            Directory.SetCurrentDirectory(prevCurrentDir);

            Startup.Schedule.Enqueue(new RunBackgroundWorker());
        }

        private void RunActual()
        {
            // Get the Queue Item.
            BackgroundWorkerQueue queue = BackgroundWorkerQueue.Pop();
            if (queue == null) return;

            Debug.Write(string.Format("Processing BackgroundWorker Seq:{0} ...", queue.Seq));

            // Create the Background Worker.
            try
            {
                // A null from Load makes the Initialize call below throw, which lands in the catch
                // and marks the item Failed.
                var worker = CacheBWorkerInstance.Load(queue.BackgroundWorkerFileName, queue.BackgroundWorkerTypeName);

                var connectionString = WebConfigurationManager.ConnectionStrings["DB"].ConnectionString;
                var dataServices = new BackgroundWorkerDataServices(connectionString, queue.SessionID);
                // System.Text.Json gives JsonElement values for object, so {"count":3} yields
                // inputs["count"] as a JsonElement holding 3. A null params string throws, and the
                // item is marked Failed.
                var inputs = JsonSerializer.Deserialize<Dictionary<string, object>>(queue.BackgroundWorkerParams);
                worker.Initialize(dataServices, inputs);
                worker.Process();
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLine(ex);
                // Each helper logs and swallows its own database errors, so a failed error insert
                // still lets the Failed status be written.
                WorkerError(queue, ex.ToString());
                WorkerComplete(queue, "Failed");
                return;
            }

            // Update the Background Worker Queue Status.
            WorkerComplete(queue, "Complete");

            // Debug output appears only in builds that define DEBUG.
            Debug.WriteLine("Complete");

        }

        private void WorkerComplete(BackgroundWorkerQueue taskInfo, string status)
        {
            try
            {
                string connectionString = WebConfigurationManager.ConnectionStrings["DB"].ConnectionString;
                using (QADataConnection db = new QADataConnection(connectionString))
                {
                    // Allow Access to System Stored Procedure.
                    db.AllowSystemProcedures = true;

                    // Mark Queued Item as Complete.
                    db.Execute("Application", "ws_BackgroundWorkerQueue_Complete", new { taskInfo.Seq, status });
                }
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLine(ex);
            }
        }

        private void WorkerError(BackgroundWorkerQueue taskInfo, string message)
        {
            try
            {
                string connectionString = WebConfigurationManager.ConnectionStrings["DB"].ConnectionString;
                using (QADataConnection db = new QADataConnection(connectionString))
                {
                    // Allow Access to System Stored Procedure.
                    db.AllowSystemProcedures = true;

                    // Insert Errors.
                    db.Execute("Application", "ws_BackgroundWorkerErrors_Insert", new
                    {
                        taskInfo.Seq,
                        taskInfo.BackgroundWorkerKey,
                        taskInfo.BackgroundWorkerFileName,
                        taskInfo.BackgroundWorkerTypeName,
                        taskInfo.BackgroundWorkerParams,
                        message
                    });
                }
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLine(ex);
            }
        }
    }
}
