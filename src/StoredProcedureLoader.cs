/*
 * Returns an instance of a stored-procedure class found by library name and class name, caching
 * the loaded library and, for each thread, the instance. A cache hit is reset and reused. On a
 * miss, the library is located under bin\StoredProcedures and loaded from its bytes.
 */
using QADatabaseShared;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace WebService
{
	internal class StoredProcedureLoader: IStoredProcedureLoader
	{
		private Dictionary<string, Assembly> cacheAssembly = new Dictionary<string, Assembly>();
		private ThreadLocal<Dictionary<string, StoredProcedure>> cacheProcedure = new ThreadLocal<Dictionary<string, StoredProcedure>>(() => new Dictionary<string, StoredProcedure>());

		public static IStoredProcedureLoader Instance { get; internal set; } = new StoredProcedureLoader();

		public StoredProcedure LoadStoredProcedure(string assemblyName, string procedureName)
		{
			StoredProcedure procedure = null;
			// Both names are upper-cased, so "Rpt"/"Run" and "RPT"/"run" share the key RPT..RUN.
			string key = assemblyName.ToUpper() + ".." + procedureName.ToUpper();

			if (cacheProcedure.Value.TryGetValue(key, out procedure))
			{
				// Each thread has its own instances, so requests running at once never share one;
				// the fields are reset before each reuse.
				procedure.ResetFields();
				return procedure;
			}
			else
			{
				var assembly = LoadAssembly(assemblyName);
				if (assembly == null) return null;
				var types = assembly.GetTypes();
				// The simple class name is matched regardless of case or namespace, and the first
				// match wins.
				var type = types.Where(t => t.Name.ToUpper() == procedureName.ToUpper()).FirstOrDefault();
				if (type == null) return null;
				procedure = assembly.CreateInstance(type.FullName) as StoredProcedure;
				if (procedure != null) cacheProcedure.Value.Add(key, procedure);
				return procedure;
			}
		}
		[MethodImpl(MethodImplOptions.Synchronized)]
		private Assembly LoadAssembly(string assemblyName)
		{
			Assembly assembly = null;
			string key = assemblyName.ToUpper();

			if (cacheAssembly.TryGetValue(key, out assembly))
			{
				return assembly;
			}
			else
			{
				string assemblyFile = assemblyName + ".dll";
				string localPath = GetLocalPath(assemblyFile);
				if (localPath == null) return null;
				// Loading from bytes leaves the file on disk unlocked.
				byte[] buffer = File.ReadAllBytes(localPath);
				assembly = Assembly.Load(buffer);

				cacheAssembly.Add(key, assembly);
				return assembly;
			}
		}
		/// <summary>
		/// 取得資料庫預存程序檔案路徑
		/// </summary>
		/// <param name="assemblyFile">程式集檔案名稱</param>
		/// <returns>檔案路徑；不在預存程序資料夾內時傳回 null</returns>
		private string GetLocalPath(string assemblyFile)
		{
			var webRoot = System.Web.Hosting.HostingEnvironment.ApplicationPhysicalPath;
			string baseDir = Path.GetFullPath(Path.Combine(webRoot, "bin", "StoredProcedures"));
			if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
				baseDir += Path.DirectorySeparatorChar;
			string fullPath = Path.GetFullPath(Path.Combine(baseDir, assemblyFile));
			// A name such as ..\x resolves outside the folder, so the check fails and null is
			// returned.
			if (!fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
				return null;
			return fullPath;
		}
	}
}
