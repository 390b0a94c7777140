/*
 * Holds one dequeued background-worker job and fetches it from the database: Pop calls
 * ws_BackgroundWorkerQueue_Pop and copies the first returned row into a new instance. Every field
 * is kept as the string the row supplies. RunBackgroundWorker uses the file and type names to
 * build the worker, the params as JSON input, and Seq to report status back.
 */
using System;
using System.Data;
using System.Web.Configuration;

namespace WebService.Workers.BackgroundWorkers
{
    class BackgroundWorkerQueue
    {
        public string Seq;
        public string SessionID;

        public string BackgroundWorkerKey;
        public string BackgroundWorkerFileName;
        public string BackgroundWorkerTypeName;
        public string BackgroundWorkerParams;

        public string CreatedOn;
        public string CreatedBy;

        public static BackgroundWorkerQueue Pop()
        {
            try
            {
                string connectionString = WebConfigurationManager.ConnectionStrings["DB"].ConnectionString;
                using (QADataConnection db = new QADataConnection(connectionString))
                {
                    // Allow Access to System Stored Procedure.
                    db.AllowSystemProcedures = true;

                    // Return the next item to process.
                    DataSet ds = db.Execute("Application", "ws_BackgroundWorkerQueue_Pop");

                    // Read the returned item.
                    DataRow r = ds.FirstRow();
                    // An empty result means nothing is queued, and Pop returns null.
                    if (r == null) return null;

                    return new BackgroundWorkerQueue()
                    {
                        Seq = r.Item("Seq"),
                        SessionID = r.Item("SessionID"),
                        BackgroundWorkerKey = r.Item("BackgroundWorkerKey"),
                        BackgroundWorkerFileName = r.Item("BackgroundWorkerFileName"),
                        BackgroundWorkerTypeName = r.Item("BackgroundWorkerTypeName"),
                        BackgroundWorkerParams = r.Item("BackgroundWorkerParams"),
                        CreatedOn = r.Item("CreatedOn"),
                        CreatedBy = r.Item("CreatedBy")
                    };
                }
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLine(ex);
            }

            // A failure is logged and also returns null, so callers cannot tell an error from an
            // empty queue.
            return null;
        }
    }
}
