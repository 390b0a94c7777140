/*
 * Loads report assemblies from the application's bin\Reports folder and keeps each one in a static
 * cache keyed by its uppercased full path. When loading fails, it logs the error and returns null.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Web.Hosting;

namespace WebService.Workers.Reports
{
    class CacheReportAssembly
    {
        static Dictionary<string, Assembly> cache = new Dictionary<string, Assembly>();
        public static Assembly Load(string fileName)
        {
            try
            {
                string path = GetLocalPath(fileName);
                string key = path.ToUpper();
                Assembly a = null;
                if (cache.TryGetValue(key, out a))
                {
                    return a;
                }
                byte[] assemblyBytes = File.ReadAllBytes(path);
                // Loading from a byte array leaves the file on disk unlocked. A cached assembly
                // keeps being returned even after that file changes.
                a = Assembly.Load(assemblyBytes);
                cache.Add(key, a);
                return a;
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLine(ex);
            }
            return null;
        }
        static string GetLocalPath(string fileName)
        {
            string pathPrefix = HostingEnvironment.ApplicationPhysicalPath;
            return Path.Combine(pathPrefix, "bin", "Reports", fileName);
        }
    }
}
