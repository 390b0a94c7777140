/*
 * Preloads every report flagged HighAvailability by passing its ProgID to
 * CacheReportInstance.Load, with a null ProgID turned into an empty string. It runs once per Run
 * and, unlike the other tasks, does not enqueue itself again.
 */
using System.Linq;
using System.Web.Configuration;
using LinqToDB;
using LinqToDB.Data;

namespace WebService.Workers.Tasks
{
    /// <summary>
    /// Class used to perform a background task.
    /// </summary>
    class LoadHighAvailabilityReports : WorkItem
    {
        public override void Run()
        {
            var connectionString = WebConfigurationManager.ConnectionStrings["DB"].ConnectionString;
            // Uses a LinqToDB connection with the SqlClient provider rather than QADataConnection.
            using (var db = new DataConnection("System.Data.SqlClient", connectionString))
            {
                var highAvailabilityReports = db.GetTable<DataModels.Reports_L_Reports>()
                    .Where(rep => rep.HighAvailability == true)
                    .Select(rep => rep.ProgID ?? "")
                    .ToList();

                foreach (var reportPath in highAvailabilityReports)
                {
                    WebService.Workers.Reports.CacheReportInstance.Load(reportPath);
                }
            }
        }
    }
}
