/*
 * Syncs stored-procedure assemblies into bin\StoredProcedures from two database file sets: the
 * StoredProcedures folder and a path pattern under Applications. Like the other update tasks, it
 * re-enqueues itself, syncs at most every 90 seconds under a machine-wide named mutex, and skips
 * when nothing is newer. Unlike them, it cuts every timestamp to whole seconds by formatting it
 * and parsing it back.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Web.Hosting;
using System.Collections.Generic;

using LinqToDB;
using LinqToDB.SqlQuery;
using DataModels;

namespace WebService.Workers.Tasks
{
    /// <summary>
    /// Class used to perform a background task.
    /// </summary>
    class UpdateStoredProcedures : WorkItem
    {
        private static DateTime LastRun = DateTime.MinValue;
        private static DateTime LastVersionModifiedOn = DateTime.MinValue;

        public override void Run()
        {
            // Do not execute unless 1.5 min's have passed since last execute.
            // Both times are truncated to whole seconds before comparing.
            var totalSeconds = (Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")) - Convert.ToDateTime(LastRun.ToString("yyyy-MM-dd HH:mm:ss"))).TotalSeconds;

            // After truncation the gap must reach 91 whole seconds. With LastRun at 10:00:00, a
            // time of 10:01:30.9 gives 90 and skips, while 10:01:31 gives 91 and runs.
            if (totalSeconds > 90)
            {
                try
                {
                    RunActual();                    
                }
                catch (Exception ex)
                {
                    ErrorLog.WriteLine(ex);
                }

                LastRun = Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            }

            Startup.Schedule.Enqueue(new UpdateStoredProcedures());
        }

        private void RunActual()
        {
            using (var mutex = new Mutex(false, typeof(UpdateStoredProcedures).FullName))
            {
                // Make sure no one else runs this task while we are running it!
                if (mutex.WaitOne(TimeSpan.Zero, true) == false) return;

                try
                {
                    // Check Database for version.
                    DateTime modifiedOn = DBFileSystem.GetLatestModifiedOn("StoredProcedures");
                    // Dropping the fractions keeps the comparison stable: a database time of
                    // 10:00:00.567 becomes 10:00:00, and once stored, the next pass sees 10:00:00
                    // >= 10:00:00 and skips.
                    modifiedOn = Convert.ToDateTime(modifiedOn.ToString("yyyy-MM-dd HH:mm:ss"));

                    if (LastVersionModifiedOn >= modifiedOn) return;

                    // Get Files
                    var modifiedFiles = DBFileSystem.GetFiles("StoredProcedures");
                    var modifiedFilesApplication = DBFileSystem.GetFiles("Applications\\%\\Stored Procedures\\%.dll");
                    // Both lists are written into the same folder by file name alone, so
                    // same-named files from either set map to one local path.
                    var modifiedFilesAll = Enumerable.Concat(modifiedFiles, modifiedFilesApplication).ToList();

                    // Update Files
                    foreach (Application_FileSystem_Entity file in modifiedFilesAll)
                    {
                        var localPath = GetLocalPath(file);
                        // A null Size is passed as 0.
                        FileManager.UpdateFile(file, localPath, file.Size.GetValueOrDefault(), file.Hash, (f) => DBFileSystem.GetFileContent(f));
                    }

                    LastVersionModifiedOn = Convert.ToDateTime(modifiedOn.ToString("yyyy-MM-dd HH:mm:ss"));               
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
            }
        }

        private static string GetLocalPath(Application_FileSystem_Entity file)
        {
            var websitePath = HostingEnvironment.ApplicationPhysicalPath;            
            return Path.Combine(websitePath, "bin", "StoredProcedures", file.Name);
        }
    }
}
