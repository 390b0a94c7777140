/*
 * Loads worker assemblies from bin\BackgroundWorkers under the site root and keeps each one in a
 * static cache that this class only adds to.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Hosting;

namespace WebService.Workers.BackgroundWorkers
{
    class CacheBWorkerAssembly
    {
        static private Dictionary<string, Assembly> cache = new Dictionary<string, Assembly>();

        static public Assembly Load(string fileName)
        {
            try
            {
                var path = GetLocalPath(fileName);
                // Uppercasing makes the key case-insensitive, so "Worker.dll" and "WORKER.DLL"
                // share one entry.
                var key = path.ToUpper();

                Assembly assembly = null;
                if(cache.TryGetValue(key, out assembly) == true)
                {
                    return assembly;
                }

                // Load from file.
                var fileBytes = System.IO.File.ReadAllBytes(path);
                // Loading from bytes does not keep the file open, so the file can be overwritten
                // on disk. The cached assembly is still the one returned afterwards.
                assembly = Assembly.Load(fileBytes);

                cache.Add(key, assembly);
                return assembly;
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLine(ex);
            }

            return null;
        }

        private static string GetLocalPath(string fileName)
        {
            var websitePath = HostingEnvironment.ApplicationPhysicalPath;
            return Path.Combine(websitePath, "bin", "BackgroundWorkers", fileName);
        }
    }
}
