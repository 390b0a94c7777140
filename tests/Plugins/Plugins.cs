// Plug-ins the tests store as DLL rows or copy into bin/: a C# stored procedure, a report and a background worker.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using LinqToDB.Data;
using QADatabaseShared;
using ServerShared;
using ServerShared.DataAccess;

namespace TestPlugins
{
	/// <summary>
	/// Public fields are filled from the request's parameters. Add defaults to 100, so with no
	/// matching routes the count is 100.
	/// </summary>
	public class ws_RouteCount : StoredProcedure
	{
		public string Prefix;
		public int Add = 100;
		public int Delay;

		public override DataSet Execute(StoredProcedureContext context)
		{
			// Delay lets a test keep one call running while another starts.
			System.Threading.Thread.Sleep(Delay);
			// A null Prefix becomes a bare % and counts every route.
			int count = context.Connection.Execute<int>("SELECT COUNT(*) FROM QA_API..API_Route WHERE Path LIKE @prefix", new DataParameter("prefix", Prefix + "%"));
			var table = new DataTable("Result");
			table.Columns.Add("Count", typeof(int));
			table.Columns.Add("SessionID", typeof(string));
			// Echoes the session so tests can see which one the call ran under.
			table.Rows.Add(count + Add, context.SessionID);
			var ds = new DataSet();
			ds.Tables.Add(table);
			return ds;
		}
	}

	public class CsvReport : IReport
	{
		public ReportResult Generate(DataSet data, string reportType)
		{
			// Each row becomes its values joined by commas, and the rows are joined by newlines
			// and encoded as UTF-8; a row of widget and 2 gives widget,2.
			var lines = data.Tables[0].Rows.Cast<DataRow>().Select(row => string.Join(",", row.ItemArray));
			return new ReportResult { Data = Encoding.UTF8.GetBytes(string.Join("\n", lines)), Extension = reportType };
		}
	}

	public class NoteWorker : IBackgroundWorker
	{
		private IDataServices dataServices;
		private Dictionary<string, object> parameters;

		/// <summary>
		/// Must be called before Process, which reads both fields.
		/// </summary>
		public void Initialize(IDataServices dataServices, Dictionary<string, object> parameters)
		{
			this.dataServices = dataServices;
			this.parameters = parameters;
		}

		public void Process()
		{
			var requests = new RequestCollection();
			// A parameters dictionary without Text throws KeyNotFoundException here.
			requests.Add("Application", "ws_Note_Insert", new { Text = parameters["Text"], Data = new byte[] { 1, 2 } });
			var result = dataServices.Execute(requests);
			// An Error table is turned into an exception so the caller sees a failure.
			if (result.Tables[0].TableName == "Error") throw new Exception(result.Tables[0].Rows[0]["Message"].ToString());
		}
	}
}
