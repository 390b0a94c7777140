/*
 * Creates background worker objects by loading their assembly through CacheBWorkerAssembly and
 * instantiating a named type. It caches one instance per file and type, so later queue items reuse
 * the same object.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Web.Hosting;

using ServerShared;


namespace WebService.Workers.BackgroundWorkers
{
    class CacheBWorkerInstance
    {
        static private Dictionary<string, IBackgroundWorker> cache = new Dictionary<string, IBackgroundWorker>();

        static public IBackgroundWorker Load(string fileName, string typeName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(fileName)) return null;
                if (string.IsNullOrWhiteSpace(typeName)) return null;

                fileName = fileName.Trim();
                typeName = typeName.Trim();

                // Builds a trimmed, uppercased key such as "W.DLL, NS.JOBWORKER". Names that
                // differ only in case share an instance, even though CreateInstance below uses the
                // original casing.
                var instanceInfo = fileName.ToUpper() + ", " + typeName.ToUpper();

                IBackgroundWorker instance = null;
                if (cache.TryGetValue(instanceInfo, out instance) == true)
                {
                    return instance;
                }

                Assembly instanceAssembly = CacheBWorkerAssembly.Load(fileName);
                if (instanceAssembly == null) return null;

                instance = instanceAssembly.CreateInstance(typeName) as IBackgroundWorker;
                // A type that is missing or does not implement IBackgroundWorker yields null and
                // is not cached, so the next call tries again.
                if (instance == null) return null;
                cache.Add(instanceInfo, instance);

                return instance;
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLine(ex);
            }

            return null;
        }
    }
}
