/*
 * Reads a file system stored in two tables, linked by EntityID: Application_FileSystem_Entity
 * holds paths and types, and Application_FileSystem_EntityContent holds base64 content and
 * modification times. Callers can list the "file" entities under a path, get the newest content
 * change under it, and fetch one entity's content. Each method uses its own short-lived
 * connection.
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
    class DBFileSystem
    {
        public static DateTime GetLatestModifiedOn(string path)
        {
            string connectionString = WebConfigurationManager.ConnectionStrings["DB"].ConnectionString;
            using (var db = new DataConnection("System.Data.SqlClient", connectionString))
            {
                // The inner join drops entities that have no content row. Only prefix matching on
                // path is applied here, not the LIKE pattern that GetFiles also accepts.
                var items =
                    from fe in db.GetTable<Application_FileSystem_Entity>()
                    join fc in db.GetTable<Application_FileSystem_EntityContent>() on fe.EntityID equals fc.EntityID
                    where fe.Path.StartsWith(path)
                    where fe.Type == "file"
                    orderby fc.ModifiedOn descending
                    select fc.ModifiedOn;
                DateTime result = items.FirstOrDefault() ?? DateTime.MinValue;
                return result;
            }
        }
        public static byte[] GetFileContent(Application_FileSystem_Entity file)
        {
            string connectionString = WebConfigurationManager.ConnectionStrings["DB"].ConnectionString;
            using (var db = new DataConnection("System.Data.SqlClient", connectionString))
            {
                // Content is looked up by the entity's EntityID, so no other field of file is
                // used. An entity with no content row has empty content.
                var fileInfo = db.GetTable<Application_FileSystem_EntityContent>()
                    .Where(fs => fs.EntityID == file.EntityID)
                    .FirstOrDefault();
                string data = fileInfo?.Data ?? "";
                byte[] bytes = Convert.FromBase64String(data);
                return bytes;
            }
        }
        public static IList<Application_FileSystem_Entity> GetFiles(string path)
        {
            string connectionString = WebConfigurationManager.ConnectionStrings["DB"].ConnectionString;
            using (var db = new DataConnection("System.Data.SqlClient", connectionString))
            {
                var items =
                    from fs in db.GetTable<Application_FileSystem_Entity>()
                    where (fs.Path.StartsWith(path) || LinqToDB.Sql.Like(fs.Path, path))
                    where fs.Type == "file"
                    select fs;
                return items.ToList();
            }
        }
    }
}
