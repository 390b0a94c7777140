/*
 * Turns a report's progID into a report object and reads the next queued report from the database.
 * CacheReportInstance.Load splits the progID into an assembly file and a type name, gets the
 * assembly through CacheReportAssembly, and creates a new IReport instance each time; only the
 * assembly is cached. ReportQueue.Pop reads one row from the database and copies its columns into
 * string fields.
 */
using System;
using System.Linq;
using ServerShared;
using System.Web.Configuration;
using System.Web.Hosting;

namespace WebService.Workers.Reports
{
    class CacheReportInstance
    {
        public static IReport Load(string progID)
        {
            try
            {
                // For example, "Sales.dll, Reports.SalesReport" gives assembly file Sales.dll and
                // type Reports.SalesReport after trimming. Anything after a second comma is
                // ignored, and a missing part returns null.
                string[] parts = progID.Split(',');
                string assemblyName = parts.Take(1).FirstOrDefault() ?? "";
                string typeName = parts.Skip(1).Take(1).FirstOrDefault() ?? "";
                assemblyName = assemblyName.Trim();
                typeName = typeName.Trim();
                if (string.IsNullOrWhiteSpace(assemblyName)) return null;
                if (string.IsNullOrWhiteSpace(typeName)) return null;
                var a = CacheReportAssembly.Load(assemblyName);
                if (a == null) return null;
                // CreateInstance returns null for an unknown type name, and the as cast gives null
                // for a type that does not implement IReport; both cases end in a null result.
                return a.CreateInstance(typeName) as IReport;
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLine(ex);
            }
            return null;
        }
    }
    class ReportQueue
    {
        public string Seq;
        public string Status;
        public string ReportID;
        public string ReportName;
        public string ReportParams;
        public string ReportType;
        public string ReportProgID;
        public string ReportDataProc;
        public static ReportQueue Pop()
        {
            try
            {
                string connectionString = WebConfigurationManager.ConnectionStrings["DB"].ConnectionString;
                using (var conn = new QADataConnection(connectionString))
                {
                    conn.AllowSystemProcedures = true;
                    // Execute sp_ReportQueue_Pop to get next queued report from database
                    var data = conn.Execute("Reports", "sp_ReportQueue_Pop", null);
                    var row = data.FirstRow();
                    // No row means the queue is empty. Exceptions also end in null, so callers
                    // cannot tell the two cases apart.
                    if (row == null) return null;
                    return new ReportQueue
                    {
                        Seq = row["Seq"]?.ToString() ?? "",
                        Status = row["Status"]?.ToString() ?? "",
                        ReportID = row["ReportID"]?.ToString() ?? "",
                        ReportName = row["ReportName"]?.ToString() ?? "",
                        ReportParams = row["ReportParams"]?.ToString() ?? "",
                        ReportType = row["ReportType"]?.ToString() ?? "",
                        ReportProgID = row["ReportProgID"]?.ToString() ?? "",
                        ReportDataProc = row["ReportDataProc"]?.ToString() ?? ""
                    };
                }
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLine(ex);
            }
            return null;
        }
    }
}
