/*
 * Reads the Application_BackgroundWorkerFile table in three ways: the newest modification time, a
 * list of each file's name, hash and size, and one file's content decoded from base64. GetFiles
 * returns DBFileInfo records, and GetFileContent takes one of them back, which fits the Func<T,
 * byte[]> shape that FileManager.UpdateFile accepts. Each method opens and disposes its own SQL
 * Server connection from the "DB" connection string, so calls share no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Configuration;
using DataModels;
using LinqToDB;
using LinqToDB.Data;
namespace WebService.Workers
{
    class DBBackgroundWorkers
    {
        public static DateTime GetLatestModifiedOn()
        {
            string connectionString = WebConfigurationManager.ConnectionStrings["DB"].ConnectionString;
            using (DataConnection db = new DataConnection("System.Data.SqlClient", connectionString))
            {
                var items = db.GetTable<Application_BackgroundWorkerFile>()
                    .OrderByDescending(file => file.ModifiedOn)
                    .Select(file => file.ModifiedOn);
                // ModifiedOn is nullable, so an empty table gives DateTime.MinValue, and any real
                // timestamp compares later than that.
                DateTime result = items.FirstOrDefault() ?? DateTime.MinValue;
                return result;
            }
        }
        public static byte[] GetFileContent(DBFileInfo info)
        {
            string connectionString = WebConfigurationManager.ConnectionStrings["DB"].ConnectionString;
            using (DataConnection db = new DataConnection("System.Data.SqlClient", connectionString))
            {
                // Rows are matched by file name only; the hash and size carried on info are not
                // used here.
                var record = db.GetTable<Application_BackgroundWorkerFile>()
                    .Where(file => file.FileName == info.Name)
                    .FirstOrDefault();
                string data = record.FileData;
                byte[] bytes = Convert.FromBase64String(data);
                return bytes;
            }
        }
        public static IList<DBFileInfo> GetFiles()
        {
            string connectionString = WebConfigurationManager.ConnectionStrings["DB"].ConnectionString;
            using (DataConnection db = new DataConnection("System.Data.SqlClient", connectionString))
            {
                var items = db.GetTable<Application_BackgroundWorkerFile>().Select(file => new DBFileInfo
                {
                    Name = file.FileName,
                    Hash = file.FileHash,
                    Size = file.FileSize ?? 0
                });
                // ToList runs the query while the connection is still open, because a deferred
                // query would only execute after the using block had disposed the connection.
                return items.ToList();
            }
        }
    }
    class DBFileInfo
    {
        public string Name { get; set; }
        public string Hash { get; set; }
        public long Size { get; set; }
        public override string ToString() => Name;
    }
}
