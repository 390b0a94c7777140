/*
 * Runs requests through QADataConnection in the form the service parses, by turning a
 * RequestCollection into XML and back, then reads the written rows with StandIn.Sql to check them.
 * The static constructor registers the procedures these tests call, and CreateNotes is shared with
 * ServiceFixture. The tests cover one transaction across several parameter kinds, the single Error
 * table that replaces every result when one request fails, the gate on system procedures, raw SQL,
 * the linq2db readers for stored files, and DataBuffer's handling of duplicate column names.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using DataModels;
using ServerShared.DataAccess;
using WebService;
using WebService.Workers;
using Xunit;

// QADataConnection and the linq2db readers against the SQL Server stand-in.
public class DatabaseTests
{
	/// <summary>
	/// Runs once before the first test. rep_Items_Total reads the table-valued Items parameter, and
	/// ws_Fail fails on a missing table so that a batch can be made to fail.
	/// </summary>
	static DatabaseTests()
	{
		CreateNotes();
		StandIn.Procedure("Application", "rep_Items_Total", "SELECT SUM(c1) AS Total, @Label AS Label FROM Items;");
		StandIn.Procedure("Application", "ws_Fail", "SELECT * FROM NoSuchTable;");
	}

	/// <summary>The Notes table and ws_Note_Insert, which the tests and the test worker write through.</summary>
	public static void CreateNotes()
	{
		// IF NOT EXISTS lets ServiceFixture call this again on the same database without failing.
		StandIn.Sql("CREATE TABLE IF NOT EXISTS [Application]..Notes (Id integer PRIMARY KEY, Text nvarchar, Data varbinary, Session nvarchar, Missing nvarchar)");
		// No caller passes @SessionID, yet the tests find the session given to Execute in the
		// Session column. The returned Id lets a test read the row back.
		StandIn.Procedure("Application", "ws_Note_Insert", "INSERT INTO Notes (Text, Data, Session, Missing) VALUES (@Text, @Data, @SessionID, @Missing); SELECT last_insert_rowid() AS Id;");
	}

	static int NoteCount(string text) => Convert.ToInt32(StandIn.Sql("SELECT COUNT(*) FROM [Application]..Notes WHERE Text = @p0", text).Rows[0][0]);

	/// <summary>
	/// Round-trips the requests through XML so they reach Execute as the service would pass them.
	/// allowSystem sets AllowSystemProcedures for this one connection only.
	/// </summary>
	static DataSet Run(RequestCollection requests, string sessionID = "S-1", bool allowSystem = false)
	{
		using (var db = new QADataConnection(StandIn.ConnectionString) { AllowSystemProcedures = allowSystem })
			return db.Execute(XmlRequestCollection.FromXml(requests.ToXml()), sessionID);
	}

	[Fact]
	public void ExecuteRunsEveryKindOfParameterInOneTransaction()
	{
		var items = new DataTable();
		items.Columns.Add("Name", typeof(string));
		items.Columns.Add("Qty", typeof(int));
		items.Rows.Add("a", 2);
		items.Rows.Add("b", 5);
		var requests = new RequestCollection();
		// The text is 16 characters plus 5000 x's, 5016 in all. The bytes wrap at 256, so index
		// 255 holds 255. Missing is null and should be stored as DBNull.
		requests.Add("Application", "ws_Note_Insert", new Dictionary<string, object> { { "Text", "one transaction " + new string('x', 5000) }, { "Data", Enumerable.Range(0, 9000).Select(i => (byte)i).ToArray() }, { "Missing", null } });
		// Total should be 7, the Qty values 2 and 5 summed.
		requests.Add("Application", "rep_Items_Total", new Dictionary<string, object> { { "Items", items }, { "Label", "sum" } });

		var result = Run(requests, "SESSION-A");

		// Each request's results are appended in order and named by position.
		Assert.Equal(new[] { "Table", "Table1" }, result.Tables.Cast<DataTable>().Select(t => t.TableName));
		Assert.Equal(7L, Convert.ToInt64(result.Tables[1].Rows[0]["Total"]));
		Assert.Equal("sum", result.Tables[1].Rows[0]["Label"]);
		var row = StandIn.Sql("SELECT Data, Session, Missing, length(Text) AS Length FROM [Application]..Notes WHERE Id = @p0", result.Tables[0].Rows[0]["Id"]).Rows[0];
		Assert.Equal(9000, ((byte[])row["Data"]).Length);
		Assert.Equal(255, ((byte[])row["Data"])[255]);
		Assert.Equal("SESSION-A", row["Session"]);
		Assert.Equal(DBNull.Value, row["Missing"]);
		Assert.Equal(5016, Convert.ToInt32(row["Length"]));
	}

	[Fact]
	public void FailingRequestAnswersTheErrorTableAndUndoesTheOthers()
	{
		var requests = new RequestCollection();
		requests.Add("Application", "ws_Note_Insert", new { Text = "undone" });
		requests.Add("Application", "ws_Fail");

		var result = Run(requests);

		// One failing request replaces every result with a single Error table that names the
		// procedure. The earlier insert is rolled back, so no undone note remains.
		Assert.Equal("Error", result.Tables.Cast<DataTable>().Single().TableName);
		Assert.Contains("NoSuchTable", result.Tables[0].Rows[0]["ErrorMessage"].ToString());
		Assert.Contains("ws_Fail", result.Tables[0].Rows[0]["Procedure"].ToString());
		Assert.Equal(0, NoteCount("undone"));
	}

	[Fact]
	public void SystemProceduresRunOnlyWhenAllowed()
	{
		// Without AllowSystemProcedures, the call to sp_API_Route_Get yields no tables at all
		// rather than an Error table. With it, the seeded route's DataProc comes back.
		StandIn.Sql("INSERT INTO API_Route (Path, DataProc, Params) VALUES ('system-check', 'ws_Check', 'a')");
		var requests = new RequestCollection();
		requests.Add("QA_API", "sp_API_Route_Get", new { Path = "system-check" });

		Assert.Equal(0, Run(requests).Tables.Count);
		Assert.Equal("ws_Check", Run(requests, allowSystem: true).FirstRow().Item("DataProc"));
	}

	[Fact]
	public void ExecuteSqlAnswersResultsOrTheErrorTable()
	{
		using (var db = new QADataConnection(StandIn.ConnectionString))
		{
			// Two statements give two tables. A bad statement gives an Error table instead of an
			// exception.
			var ds = db.ExecuteSql("SELECT 'array' AS ResultType; SELECT 1 AS A UNION ALL SELECT 2");
			Assert.Equal("array", ds.FirstRow().Item("ResultType"));
			Assert.Equal(2, ds.SecondTable().Rows.Count);
			Assert.Equal("Error", db.ExecuteSql("SELECT * FROM Nowhere").Tables[0].TableName);
		}
	}

	[Fact]
	public void Linq2dbReadsTheFileTables()
	{
		// Data is stored as base64 text, and GetFileContent decodes it back to the three bytes.
		StandIn.Sql("INSERT INTO [Application]..ReportInstaller (Path, Name, Hash, Size, Data, ModifiedOn) VALUES ('db', 'db-test.dll', '0x1', 3, @p0, '2031-01-02 03:04:05')", Convert.ToBase64String(new byte[] { 1, 2, 3 }));
		// Only 9001 matches the pattern: 9002 is a folder, and c.txt does not end in .dll. No
		// FileSystem_EntityContent row is added for 9001, and its content is expected to be empty.
		StandIn.Sql("INSERT INTO [Application]..FileSystem_Entity (EntityID, Type, Name, Path) VALUES (9001, 'file', 'a.dll', 'Applications\\App\\Stored Procedures\\a.dll'), (9002, 'folder', 'b', 'Applications\\App\\Stored Procedures\\b.dll'), (9003, 'file', 'c.txt', 'Applications\\App\\Stored Procedures\\c.txt')");

		// ServiceTests may have added a newer row.
		Assert.Equal(Convert.ToDateTime(StandIn.Sql("SELECT MAX(ModifiedOn) FROM [Application]..ReportInstaller").Rows[0][0]), DBReports.GetLatestModifiedOn());
		var file = DBReports.GetFiles().Single(f => f.Name == "db-test.dll");
		Assert.Equal(3, file.Size);
		Assert.Equal(new byte[] { 1, 2, 3 }, DBReports.GetFileContent(file));
		var files = DBFileSystem.GetFiles("Applications\\%\\Stored Procedures\\%.dll");
		Assert.Equal(new[] { "a.dll" }, files.Select(f => f.Name));
		Assert.Empty(DBFileSystem.GetFileContent(files[0]));
	}

	[Fact]
	public void DataBufferReadsBackColumnsThatShareAName()
	{
		using (var connection = new SqlConnection(StandIn.ConnectionString))
		using (var command = new SqlCommand("SELECT 1 AS Id, 2 AS Id", connection))
		{
			connection.Open();
			// Duplicate column names come back with a numeric suffix, Id and Id1, and the values
			// keep their order.
			var table = DataBuffer.ArrayToDataSet(DataBuffer.DataReaderToArray(command.ExecuteReader())).Tables[0];
			Assert.Equal(new[] { "Id", "Id1" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
			Assert.Equal(new object[] { 1, 2 }, table.Rows[0].ItemArray);
		}
	}
}
