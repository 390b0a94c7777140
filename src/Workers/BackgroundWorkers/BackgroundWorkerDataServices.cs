/*
 * Gives a queued background worker its database access. Each Execute opens a fresh connection,
 * round-trips the request collection through XML into an XmlRequestCollection, and runs it under
 * the session ID the worker was queued with.
 */
using System.Data;

using ServerShared;
using ServerShared.DataAccess;

namespace WebService.Workers.BackgroundWorkers
{
    class BackgroundWorkerDataServices : IDataServices
    {
        public string SessionID { get; set; }

        public string ConnectionString { get; set; }

        public BackgroundWorkerDataServices(string connectionString, string sessionID)
        {
            ConnectionString = connectionString;
            SessionID = sessionID;
        }

        public DataSet Execute(ServerShared.DataAccess.RequestCollection requests)
        {
            using (QADataConnection db = new QADataConnection(ConnectionString))
            {
                // Allow Access to System Stored Procedure.
                db.AllowSystemProcedures = true;

                var requestsXml = requests.ToXml();
                var requestCollection = XmlRequestCollection.FromXml(requestsXml);
                // The DataSet holds its rows in memory, so it stays usable after the connection is
                // disposed.
                return db.Execute(requestCollection, SessionID);
            }
        }
    }
}
