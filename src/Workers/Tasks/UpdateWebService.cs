/*
 * Updates the web service's own files under the site root from the database's WebService folder,
 * using the same 90-second throttle, named mutex and modified-time check as the other update
 * tasks. In a development environment Run returns at once and does not enqueue itself again, so
 * the task stops for that process. Errors during the sync are logged inside RunActual with a
 * method prefix and do not reach Run.
 */
using System;
using System.IO;
using System.IO.Compression;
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
    class UpdateWebService : WorkItem
    {
        private static DateTime LastRun = DateTime.MinValue;
        private static DateTime LastVersionModifiedOn = DateTime.MinValue;

        public override void Run()
        {
            // The property is read through reflection. If HostingEnvironment has no
            // IsDevelopmentEnvironment property, or the property yields null, the value counts as
            // false.
            var IsDevelopment = (bool?)typeof(HostingEnvironment).GetProperty("IsDevelopmentEnvironment")?.GetValue(null) ?? false;
            if (IsDevelopment) { return;  }

            // Do not execute unless 1.5 min's have passed since last execute.
            var totalSeconds = (DateTime.Now - LastRun).TotalSeconds;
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

                LastRun = DateTime.Now;
            }

            Startup.Schedule.Enqueue(new UpdateWebService());
        }

        private void RunActual()
        {
            try
            {
                using (var mutex = new Mutex(false, typeof(UpdateWebService).FullName))
                {
                    // Make sure no one else runs this task while we are running it!
                    if (mutex.WaitOne(TimeSpan.Zero, true) == false) return;

                    try
                    {
                        // Check Database for version.
                        DateTime modifiedOn = DBFileSystem.GetLatestModifiedOn("WebService");
                        if (LastVersionModifiedOn >= modifiedOn) return;

                        // Get Files
                        var serverHashes = DBFileSystem.GetFiles("WebService");
                    
                        // Update Files
                        foreach (Application_FileSystem_Entity file in serverHashes)
                        {
                            var localPath = GetLocalPath(file);

                            FileManager.UpdateFile(file, localPath, file.Size.GetValueOrDefault(), file.Hash, (f) => DBFileSystem.GetFileContent(f));
                        }

                        LastVersionModifiedOn = modifiedOn;
                    }
                    finally
                    {
                        mutex.ReleaseMutex();
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches everything thrown by the mutex and the sync, so Run's own catch is never
                // reached from RunActual.
                ErrorLog.WriteLine_Log("UpdateWebService.RunActual method - " + ex.ToString());
            }
        }

        private static string GetLocalPath(Application_FileSystem_Entity file)
        {
            var websitePath = HostingEnvironment.ApplicationPhysicalPath;
            // The first 11 characters, the length of "WebService\", are cut without being checked,
            // so file paths are expected to start with that prefix. "WebService\bin\App.dll" maps
            // to bin\App.dll under the site root.
            var subPath = file.Path.Substring("WebService\\".Length);
            return Path.Combine(websitePath, subPath);
        }
    }
}
