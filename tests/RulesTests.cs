/*
 * Checks the formats and helpers the service's jobs depend on. DataBuffer and Protocol_V2 round
 * trips are compared table by table. Other tests cover how XML and JSON requests decode their
 * parameters and session, how AppendDataSet names tables, the JSON date form, and the per-client
 * rate limit. The FileManager update queue is tested with Startup.RunUpdates. Tests that touch
 * shared state, the static Startup.Updates queue or the TZ variable, drain or restore it before
 * they finish.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using ServerShared.DataAccess;
using WebService;
using WebService.RateLimiting;
using WebService.Workers;
using WebService.Workers.Tasks;
using Xunit;

// The rules the jobs rest on that need no database.
public class RulesTests
{
	/// <summary>
	/// One row fills every column type and a second row is all DBNull, so a round trip must keep
	/// both types and nulls. The second table checks that more than one table, and its name,
	/// survive.
	/// </summary>
	static DataSet SampleDataSet()
	{
		var first = new DataTable("Table");
		first.Columns.Add("Text", typeof(string));
		first.Columns.Add("Number", typeof(int));
		first.Columns.Add("Small", typeof(short));
		first.Columns.Add("When", typeof(DateTime));
		first.Columns.Add("Flag", typeof(bool));
		first.Columns.Add("Ratio", typeof(double));
		first.Columns.Add("Amount", typeof(decimal));
		first.Columns.Add("Key", typeof(Guid));
		first.Columns.Add("Tiny", typeof(byte));
		first.Rows.Add("a", 1, (short)2, new DateTime(2026, 5, 6, 7, 8, 9), true, 1.5, 12.34m, Guid.NewGuid(), (byte)7);
		first.Rows.Add(DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value);
		var second = new DataTable("Table1");
		second.Columns.Add("Name", typeof(string));
		second.Rows.Add("second");
		var ds = new DataSet();
		ds.Tables.Add(first);
		ds.Tables.Add(second);
		return ds;
	}

	/// <summary>
	/// Compares table names in order, then each table's column names with their types, then all
	/// values row by row, flattened into one sequence.
	/// </summary>
	static void AssertSame(DataSet expected, DataSet actual)
	{
		Assert.Equal(expected.Tables.Cast<DataTable>().Select(t => t.TableName), actual.Tables.Cast<DataTable>().Select(t => t.TableName));
		foreach (DataTable table in expected.Tables)
		{
			var other = actual.Tables[table.TableName];
			Assert.Equal(table.Columns.Cast<DataColumn>().Select(c => c.ColumnName + ":" + c.DataType), other.Columns.Cast<DataColumn>().Select(c => c.ColumnName + ":" + c.DataType));
			Assert.Equal(table.Rows.Cast<DataRow>().SelectMany(r => r.ItemArray), other.Rows.Cast<DataRow>().SelectMany(r => r.ItemArray));
		}
	}

	[Fact]
	public void DataBufferKeepsTypesNullsAndTables()
	{
		var ds = SampleDataSet();
		AssertSame(ds, DataBuffer.ArrayToDataSet(DataBuffer.DataSetToArray(ds)));
	}

	[Fact]
	public void ProtocolV2KeepsTypesNullsAndTables()
	{
		var ds = SampleDataSet();
		AssertSame(ds, Protocol_V2.Deserialize(Protocol_V2.Serialize(ds)));
	}

	[Fact]
	public void XmlRequestsCarryEveryKindOfParameterAndSessionForWsOnly()
	{
		var table = new DataTable("Items");
		table.Columns.Add("Id", typeof(int));
		table.Rows.Add(3);
		var requests = new RequestCollection();
		// The client's SessionID is set here to show that it gets replaced.
		requests.Add("Application", "ws_Save", new Dictionary<string, object> { { "Text", "x<&>'" }, { "Nothing", null }, { "Bytes", new byte[] { 1, 2, 3 } }, { "Items", table }, { "Amount", 1.5m }, { "Flag", true }, { "SessionID", "CLIENT" } });
		requests.Add("Reports", "rep_Run", new { Id = 5 });

		var parsed = XmlRequestCollection.FromXml(requests.ToXml());

		Assert.Equal(2, parsed.Count);
		Assert.Equal("Application", parsed[0].GetCategory());
		Assert.Equal("ws_Save", parsed[0].GetCommand());
		// Scalars other than strings and bytes come back as text: 1.5m as "1.5" and true as "1".
		// The session passed to GetParameters replaces the client's for the ws_ command, and
		// rep_Run gets no SessionID at all.
		var first = parsed[0].GetParameters("S1");
		Assert.Equal("x<&>'", first["Text"]);
		Assert.Null(first["Nothing"]);
		Assert.Equal(new byte[] { 1, 2, 3 }, first["Bytes"]);
		Assert.Equal(3, ((DataTable)first["Items"]).Rows[0]["Id"]);
		Assert.Equal("1.5", first["Amount"]);
		Assert.Equal("1", first["Flag"]);
		Assert.Equal("S1", first["SessionID"]);
		var second = parsed[1].GetParameters("S1");
		Assert.Equal("5", second["Id"]);
		Assert.False(second.ContainsKey("SessionID"));

		// IsNull wins over the declared type, so a byte array or table item marked null decodes to
		// null.
		var nulls = XmlRequestCollection.FromXml("<Requests><Request><Parameters><Item Name=\"Data\" Type=\"Byte[]\" IsNull=\"true\" />" +
			"<Item Name=\"Items\" Type=\"DataTable\" IsNull=\"true\" IsTable=\"true\" /></Parameters></Request></Requests>")[0].GetParameters("S1");
		Assert.Null(nulls["Data"]);
		Assert.Null(nulls["Items"]);
	}

	[Fact]
	public void JsonRequestDecodesNullBytesAndTableValues()
	{
		var table = new DataTable("Items");
		table.Columns.Add("Id", typeof(int));
		table.Rows.Add(4);
		// Values carry a marker prefix. The null marker stands alone; the bytes and table markers
		// are followed by base64, and the table is written with Serializer.ToBinary.
		var request = new JsonRequest
		{
			Category = "Application",
			Command = "rep_List",
			Parameters = new Dictionary<string, string>
			{
				{ "Null", "### null ###" },
				{ "Bytes", "### bytes ###" + Convert.ToBase64String(new byte[] { 9, 8 }) },
				{ "Table", "### table ###" + Convert.ToBase64String(Serializer.ToBinary(table)) },
				{ "Bad-Name", "text" },
			}
		};

		var parameters = request.GetParameters("S1");

		Assert.Null(parameters["Null"]);
		Assert.Equal(new byte[] { 9, 8 }, parameters["Bytes"]);
		Assert.Equal(4, ((DataTable)parameters["Table"]).Rows[0]["Id"]);
		// The hyphen is dropped from the parameter name.
		Assert.Equal("text", parameters["BadName"]);
		Assert.False(parameters.ContainsKey("SessionID"));

		// A table value holding anything but a DataTable is refused, not built.
		request.Parameters = new Dictionary<string, string> { { "Table", "### table ###" + Convert.ToBase64String(Serializer.ToBinary(new List<string> { "x" })) } };
		Assert.Throws<SerializationException>(() => request.GetParameters("S1"));
	}

	[Fact]
	public void AppendDataSetNamesTablesInOrderAndKeepsALeadingError()
	{
		// Builds a DataSet of empty tables with the given names.
		DataSet Make(params string[] names)
		{
			var ds = new DataSet();
			foreach (var name in names) ds.Tables.Add(name);
			return ds;
		}

		var target = new DataSet();
		// Worked case: the first append leaves Error at position 0. Appending A and Error then
		// names them by position, Table1 and Table2, so only the leading Error keeps its name.
		Misc.AppendDataSet(target, Make("Error"));
		Misc.AppendDataSet(target, Make("A", "Error"));
		Assert.Equal(new[] { "Error", "Table1", "Table2" }, target.Tables.Cast<DataTable>().Select(t => t.TableName));

		var plain = new DataSet();
		Misc.AppendDataSet(plain, Make("X", "Y"));
		// With no Error first, the names run Table, Table1 by position.
		Assert.Equal(new[] { "Table", "Table1" }, plain.Tables.Cast<DataTable>().Select(t => t.TableName));
	}

	[Fact]
	public void CustomJsonWriterWritesALocalDateInUtc()
	{
		var saved = Environment.GetEnvironmentVariable("TZ");
		var text = new StringWriter();
		try
		{
			// Sets a zone seven hours ahead of UTC that has no daylight saving. Clearing the cache
			// makes TimeZoneInfo read TZ again, and the finally block restores both so later tests
			// see the old zone.
			Environment.SetEnvironmentVariable("TZ", "Asia/Ho_Chi_Minh");
			TimeZoneInfo.ClearCachedData();
			new CustomJsonWriter(text).WriteDateValue(new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Local));
		}
		finally
		{
			Environment.SetEnvironmentVariable("TZ", saved);
			TimeZoneInfo.ClearCachedData();
		}
		// 03:04:05 local, less seven hours, is 20:04:05 on the day before, written with
		// milliseconds and a Z.
		Assert.Equal("\"2026-01-01T20:04:05.000Z\"", text.ToString());
	}

	[Fact]
	public void RateLimiterRefusesPastItsLimitPerClient()
	{
		// A limit of 2 per client: the third call from a is refused, while b is counted on its
		// own. An unreadable limit falls back to 60, the count the service test expects.
		var limiter = new RateLimiter(new RateLimitConfig("2", "1"));
		Assert.False(limiter.IsRateLimitExceeded("a"));
		Assert.False(limiter.IsRateLimitExceeded("a"));
		Assert.True(limiter.IsRateLimitExceeded("a"));
		Assert.False(limiter.IsRateLimitExceeded("b"));
		Assert.Equal(60, new RateLimitConfig("x", null).MaxRequests);
	}

	[Fact]
	public void FileManagerQueuesOnlyChangedFilesWhoseContentHoldsTheHash()
	{
		var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dll");
		var content = new byte[] { 1, 2, 3 };
		int fetched = 0;
		Func<byte[], byte[]> fetch = c => { fetched++; return c; };

		// The file is absent and the lower-case hash matches the content, so the content is
		// fetched once and an update is queued. Only running the queued item writes the file.
		FileManager.UpdateFile(content, path, 3, content.GetMd5Hash().ToLower(), fetch);
		Assert.True(Startup.Updates.TryDequeue(out WorkItem update));
		update.Run();
		Assert.Equal(content, File.ReadAllBytes(path));

		// Same content again: the test expects no second fetch and nothing queued.
		FileManager.UpdateFile(content, path, 3, content.GetMd5Hash(), fetch);
		Assert.Equal(1, fetched);
		// New content with a hash the test expects to fail the check is still fetched, so the
		// count reaches 2. Nothing is queued, and the file keeps the old bytes.
		FileManager.UpdateFile(new byte[] { 9 }, path, 1, "0x00000000000000000000000000000000", fetch);
		Assert.Equal(2, fetched);
		Assert.False(Startup.Updates.Any());
		Assert.Equal(content, File.ReadAllBytes(path));
	}

	[Fact]
	public void RunUpdatesDrainsOnAnotherThreadWhileAnEarlierDrainsThreadLives()
	{
		var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
		using (var earlierDone = new ManualResetEventSlim())
		using (var testDone = new ManualResetEventSlim())
		{
			// The earlier thread finishes one RunUpdates call, then stays alive blocked on
			// testDone while the later thread drains the queued write. testDone releases it only
			// after the later thread has returned.
			var earlier = new Thread(() => { Startup.RunUpdates(CancellationToken.None); earlierDone.Set(); testDone.Wait(); });
			earlier.Start();
			earlierDone.Wait();
			Startup.Updates.Enqueue(new UpdateFile(path, new byte[] { 4, 5 }));
			var later = new Thread(() => Startup.RunUpdates(CancellationToken.None));
			later.Start();
			later.Join();
			testDone.Set();
			earlier.Join();
		}
		// The write can only come from the later call, since the item was queued after the earlier
		// call returned.
		Assert.Equal(new byte[] { 4, 5 }, File.ReadAllBytes(path));
	}
}
