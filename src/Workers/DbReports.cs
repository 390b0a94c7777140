/*
 * Gives the same three reads as the background-worker class, but over the
 * Application_ReportInstaller table and its Name, Hash, Size and Data columns. Results come back
 * as the same DBFileInfo type, and GetFileContent again fits Func<DBFileInfo, byte[]>. Each call
 * opens and disposes its own connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Configuration;
using LinqToDB;
using LinqToDB.Data;
using DataModels;
namespace WebService.Workers
{
    class DBReports
    {
        public static DateTime GetLatestModifiedOn()
        {
            string connectionString = WebConfigurationManager.ConnectionStrings["DB"].ConnectionString;
            using (DataConnection db = new DataConnection("System.Data.SqlClient", connectionString))
            {
                var items = db.GetTable<Application_ReportInstaller>()
                    .OrderByDescending(file => file.ModifiedOn)
                    .Select(file => file.ModifiedOn);
                // When the table has no rows, the result is DateTime.MinValue.
                DateTime result = items.FirstOrDefault() ?? DateTime.MinValue;
                return result;
            }
        }
        public static byte[] GetFileContent(DBFileInfo info)
        {
            string connectionString = WebConfigurationManager.ConnectionStrings["DB"].ConnectionString;
            using (DataConnection db = new DataConnection("System.Data.SqlClient", connectionString))
            {
                var record = db.GetTable<Application_ReportInstaller>()
                    .Where(file => file.Name == info.Name)
                    .FirstOrDefault();
                // The Data column holds base64 text; a value that is not valid base64 makes
                // Convert.FromBase64String throw a FormatException to the caller.
                string data = record.Data;
                byte[] bytes = Convert.FromBase64String(data);
                return bytes;
            }
        }
        public static IList<DBFileInfo> GetFiles()
        {
            string connectionString = WebConfigurationManager.ConnectionStrings["DB"].ConnectionString;
            using (DataConnection db = new DataConnection("System.Data.SqlClient", connectionString))
            {
                var items = db.GetTable<Application_ReportInstaller>().Select(file => new DBFileInfo
                {
                    Name = file.Name,
                    Hash = file.Hash,
                    Size = file.Size ?? 0
                });
                // The list is built before the using block disposes the connection.
                return items.ToList();
            }
        }
    }
}
