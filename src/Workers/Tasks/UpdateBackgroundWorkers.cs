/*
 * Keeps the worker assemblies in bin\BackgroundWorkers in step with the database. Run re-enqueues
 * itself on every pass but syncs at most once per 90 seconds. A sync first compares the database's
 * latest modified time with the last one applied, and only if it is newer does it hand each listed
 * file to FileManager.UpdateFile with its size, hash and a content callback. A machine-wide named
 * mutex makes a second concurrent sync skip instead of waiting.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Web.Hosting;

using LinqToDB.Data;
using DataModels;

namespace WebService.Workers.Tasks
{
    /// <summary>
    /// Class used to perform a background task.
    /// </summary>
    class UpdateBackgroundWorkers : WorkItem
    {
        private static DateTime LastRun = DateTime.MinValue;
        private static DateTime LastVersionModifiedOn = DateTime.MinValue;

        public override void Run()
        {
            // Do not execute unless 1.5 min's have passed since last execute.
            var totalSeconds = (DateTime.Now - LastRun).TotalSeconds;
            // LastRun starts at MinValue, so the first pass runs. It is set after every attempt,
            // even a failed one, so a failed sync also waits another 90 seconds.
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

            Startup.Schedule.Enqueue(new UpdateBackgroundWorkers());
        }

        private void RunActual()
        {
            // WaitOne with a zero timeout only tries: if another holder has the mutex, it returns
            // before the try, so no release is attempted.
            using (var mutex = new Mutex(false, typeof(UpdateBackgroundWorkers).FullName))
            {
                // Make sure no one else runs this task while we are running it!
                if (mutex.WaitOne(TimeSpan.Zero, true) == false) return;

                try
                {
                    // Check Database for version.
                    DateTime modifiedOn = DBBackgroundWorkers.GetLatestModifiedOn();
                    // Returning here still reaches the finally, which releases the mutex.
                    if (LastVersionModifiedOn >= modifiedOn) return;

                    // Get Files
                    var serverHashes = DBBackgroundWorkers.GetFiles();

                    // Update Files
                    foreach (DBFileInfo file in serverHashes)
                    {
                        var localPath = GetLocalPath(file);
                        FileManager.UpdateFile(file, localPath, file.Size, file.Hash, (f) => DBBackgroundWorkers.GetFileContent(f));
                    }

                    // Set only after the whole loop finishes, so an exception midway keeps the old
                    // value and the next sync goes over every file again.
                    LastVersionModifiedOn = modifiedOn;
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
            }
        }

        static string GetLocalPath(DBFileInfo file)
        {
            var websitePath = HostingEnvironment.ApplicationPhysicalPath;
            return Path.Combine(websitePath, "bin", "BackgroundWorkers", file.Name);
        }
    }
}
