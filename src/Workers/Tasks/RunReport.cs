/*
 * Processes the report queue one item at a time. Each Run starts a new thread and re-enqueues
 * itself at once, while a static Running flag lets only one thread do the work; the others exit
 * immediately. The working thread pops one ReportQueue item, runs its data procedure with JSON
 * parameters, has the cached report turn the DataSet into a file, and saves that file
 * base64-encoded. The data stage fails with "SQL Failed" and the report stage with "Report
 * Failed", each after writing an error row.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Diagnostics;
using System.Web.Configuration;
using System.Data;

using WebService.Workers.Reports;

namespace WebService.Workers.Tasks
{
    /// <summary>
    /// Class used to perform a background task.
    /// </summary>
    class RunReport : WorkItem
    {
        /// <summary>
        /// Shared by every RunReport instance. It is set under RunningLock when a thread claims the
        /// work and cleared when that thread finishes.
        /// </summary>
        private static bool Running = false;
        private static readonly object RunningLock = new object();

        public override void Run()
        {
            try
            {
                System.Threading.Thread thr = new System.Threading.Thread(RunThread);
                // Run does not wait for the thread, so the report work happens off the scheduler's
                // thread.
                thr.Start();
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLine(ex);
            }

            Startup.Schedule.Enqueue(new RunReport());
        }

        private void RunThread()
        {
            lock (RunningLock)
            {
                // The test and the set happen inside one lock, so two threads cannot both claim
                // the work. A thread that finds the work taken does nothing on this pass.
                if (Running == true) return;
                Running = true;
            }

            try
            {
                RunActual();
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLine(ex);
            }

            // Reset whether or not RunActual threw, since the catch above swallows errors.
            Running = false;
        }

        private void RunActual()
        {
            // Get the Queue Item.
            ReportQueue queue = ReportQueue.Pop();
            if (queue == null) return;

            Debug.Write(string.Format("Processing Report Seq:{0} ...", queue.Seq));

            // Create the Data.
            DataSet ds;
            try
            {
                ds = CreateData(queue);
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLine(ex);
                ReportError(queue, ex.ToString());
                ReportComplete(queue.Seq, "SQL Failed");
                return;
            }

            // Create the Report.
            ServerShared.IReport report;
            ServerShared.ReportResult reportResult;
            try
            {
                report = CacheReportInstance.Load(queue.ReportProgID);
                reportResult = report.Generate(ds, queue.ReportType);
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLine(ex);
                ReportError(queue, ex.ToString());
                ReportComplete(queue.Seq, "Report Failed");
                return;
            }

            // Update the Report Queue Outputs.
            string base64 = Convert.ToBase64String(reportResult.Data);
            // The report bytes are sent as base64 text: for example, the bytes of "Hi" become
            // "SGk=".
            ReportOutput(queue, base64, reportResult.Extension);
            // ReportOutput logs and swallows its own errors, so Complete is written after it
            // either way.
            ReportComplete(queue.Seq, "Complete");

            Debug.WriteLine("Complete");

        }

        private DataSet CreateData(ReportQueue taskInfo)
        {
            try
            {
                string connectionString = WebConfigurationManager.ConnectionStrings["DB"].ConnectionString;
                using (QADataConnection db = new QADataConnection(connectionString))
                {
                    db.AllowSystemProcedures = true;

                    // Parameter values must be JSON strings: {"id":"5"} works, while {"id":5}
                    // throws a JsonException that ends as "SQL Failed".
                    Dictionary<string, string> paramsDict = JsonSerializer.Deserialize<Dictionary<string, string>>(taskInfo.ReportParams);

                    return db.Execute("Reports", taskInfo.ReportDataProc, paramsDict);
                }
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLine(ex);
                // Rethrown so that RunActual can write the error row and the SQL Failed status.
                // The exception is logged here and again there.
                throw;
            }
        }

        /// <summary>
        /// Saves the base64 file text together with the item's identifying fields and the extension
        /// the report chose.
        /// </summary>
        private void ReportOutput(ReportQueue taskInfo, string fileData, string extension)
        {
            try
            {
                string connectionString = WebConfigurationManager.ConnectionStrings["DB"].ConnectionString;
                using (QADataConnection db = new QADataConnection(connectionString))
                {
                    db.AllowSystemProcedures = true;

                    db.Execute("Reports", "sp_ReportOutput_Save", new
                    {
                        taskInfo.Seq,
                        taskInfo.ReportID,
                        taskInfo.ReportName,
                        taskInfo.ReportParams,
                        taskInfo.ReportType,
                        fileData,
                        extension
                    });
                }
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLine(ex);
            }
        }

        /// <summary>
        /// Takes only the sequence number. In this class, status is "Complete", "SQL Failed" or
        /// "Report Failed".
        /// </summary>
        private void ReportComplete(string seq, string status)
        {
            try
            {
                string connectionString = WebConfigurationManager.ConnectionStrings["DB"].ConnectionString;
                using (QADataConnection db = new QADataConnection(connectionString))
                {
                    db.AllowSystemProcedures = true;

                    db.Execute("Reports", "sp_ReportQueue_Complete", new { seq, status });
                }
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLine(ex);
            }
        }

        private void ReportError(ReportQueue info, string message)
        {
            try
            {
                string connectionString = WebConfigurationManager.ConnectionStrings["DB"].ConnectionString;
                using (QADataConnection db = new QADataConnection(connectionString))
                {
                    db.AllowSystemProcedures = true;

                    // ErrorDetails is sent empty, and the full exception text goes in message.
                    db.Execute("Reports", "sp_ReportErrors_Save", new
                    {
                        info.Seq,
                        info.ReportID,
                        info.ReportName,
                        info.ReportParams,
                        info.ReportType,
                        info.ReportProgID,
                        info.ReportDataProc,
                        ErrorDetails = "",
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
