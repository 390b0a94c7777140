/*
 * Starts the service once for the class through ServiceFixture and checks it over HTTP. It covers
 * the XML and JSON endpoints with their session and encoding, C# stored procedures loaded from
 * DLLs, both API versions with their request log, and the rate limit. The fixture clears the
 * service's output folders and logs, then seeds procedures, routes, and file, report and worker
 * rows before running run.sh, so the background tasks find them at their first pass. Tests of
 * background work insert queue rows or wait for files and log lines, polling through WaitFor,
 * because those tasks run on their own schedule.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WebService;
using Xunit;

/// <summary>
/// Seeds the stand-in, then starts the service as run.sh start does (fastcgi-mono-server4 behind
/// nginx on 127.0.0.1:8080) and stops it afterwards.
/// </summary>
public class ServiceFixture : IDisposable
{
	/// <summary>
	/// The service's folder, where it writes synced files and its Log_*.txt files.
	/// </summary>
	public static readonly string App = Path.Combine(StandIn.Root, "src");
	/// <summary>
	/// TestPlugins.dll from the test output, stored below under several names: Plugins.dll,
	/// SyncedProcs.dll, TestReports.dll and TestWorkers.dll.
	/// </summary>
	public static readonly byte[] Plugins = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TestPlugins.dll"));

	public ServiceFixture()
	{
		// Deleting earlier output makes every file the tests wait for come from this run. Deleting
		// the logs leaves one Log_*.txt for the test that reads it with Single.
		foreach (var folder in new[] { "TestFiles", "bin/StoredProcedures", "bin/Reports", "bin/BackgroundWorkers" })
			if (Directory.Exists(Path.Combine(App, folder))) Directory.Delete(Path.Combine(App, folder), true);
		foreach (var log in Directory.GetFiles(App, "Log_*.txt")) File.Delete(log);
		Directory.CreateDirectory(Path.Combine(App, "bin/StoredProcedures"));
		// Copied in before start, because the JSON tests call category Plugins for ws_RouteCount.
		File.WriteAllBytes(Path.Combine(App, "bin/StoredProcedures/Plugins.dll"), Plugins);

		DatabaseTests.CreateNotes();
		StandIn.Procedure("Application", "ws_Echo", "SELECT @Text AS Text, @SessionID AS SessionID, 42 AS Number;");
		StandIn.Procedure("Application", "ws_Broken", "SELECT * FROM Missing;");
		// The Nested column holds SQL text after sql:, which the API is expected to expand into a
		// nested array of two rows.
		StandIn.Procedure("QA_API", "ws_ApiObject", "SELECT 'object' AS ResultType; SELECT @id AS Id, 'sql:SELECT ''array'' AS ResultType; SELECT 1 AS V UNION ALL SELECT 2' AS Nested;");
		StandIn.Procedure("QA_API", "ws_ApiArray", "SELECT 'array' AS ResultType; SELECT Path FROM API_Route WHERE Path LIKE 'v/a%' ORDER BY Path;");
		StandIn.Procedure("QA_API", "ws_ApiValues", "SELECT 'value_array' AS ResultType; SELECT 'x' UNION ALL SELECT 'y';");
		// WHERE 0 returns no row, which API v2 answers as {}.
		StandIn.Procedure("QA_API", "ws_ApiEmpty", "SELECT 'object' AS ResultType WHERE 0;");
		// The route's the-id query parameter is expected to arrive as @the_id.
		StandIn.Procedure("QA_API", "ws_ApiHyphen", "SELECT 'object' AS ResultType; SELECT @the_id AS Id;");
		StandIn.Procedure("Reports", "rep_Test_Data", "SELECT @Name AS Name, 2 AS Qty;");
		// Removes v/ routes so exactly four exist: object, array, values and empty. That is why
		// ws_RouteCount with prefix v/ returns 4 + 100 = 104. LogResponse 0 keeps v/empty and
		// hyphen out of the request log.
		StandIn.Sql("DELETE FROM API_Route WHERE Path LIKE 'v/%'; INSERT INTO API_Route (Path, DataProc, Params, Method, LogResponse) VALUES " +
			"('v/object', 'ws_ApiObject', 'id', 'GET', 1), ('v/array', 'ws_ApiArray', '', 'GET', 1), ('v/values', 'ws_ApiValues', '', 'GET', 1), ('v/empty', 'ws_ApiEmpty', '', 'GET', 0), ('hyphen', 'ws_ApiHyphen', 'the-id', 'GET', 0)");

		// Rows the background tasks read at their first pass.
		var hello = Encoding.UTF8.GetBytes("hello from the database");
		// hello.txt carries its own hash and is expected under TestFiles. bad.txt is expected to
		// be refused and logged. SyncedProcs.dll is expected under bin/StoredProcedures.
		AddFile(1001, "WebService\\TestFiles\\hello.txt", hello, hello.GetMd5Hash());
		AddFile(1002, "WebService\\TestFiles\\bad.txt", hello, "0x00000000000000000000000000000000");
		AddFile(1003, "StoredProcedures\\SyncedProcs.dll", Plugins, Plugins.GetMd5Hash());
		AddReport("TestReports.dll", Plugins);
		// Expected to appear as bin/BackgroundWorkers/TestWorkers.dll.
		StandIn.Sql("INSERT INTO [Application]..BackgroundWorkerFile (FileName, FileHash, FileSize, FileData, ModifiedOn) VALUES ('TestWorkers.dll', @p0, @p1, @p2, '2030-01-01 00:00:00')", Plugins.GetMd5Hash(), Plugins.Length, Convert.ToBase64String(Plugins));
		// ProgID names a DLL and a type. Only the row with HighAvailability 1 should be loaded.
		StandIn.Sql("INSERT INTO Reports..L_Reports (ID, ProgID, HighAvailability) VALUES (@p0, 'HighlyAvailable.dll, A.B', 1), (@p1, 'NotHighlyAvailable.dll, A.B', 0)", Guid.NewGuid(), Guid.NewGuid());

		// Runs after all seeding so the first pass sees every row.
		RunScript("web");
	}

	internal static void AddFile(int id, string path, byte[] content, string hash, string modifiedOn = "2030-01-01 00:00:00")
	{
		StandIn.Sql("INSERT INTO [Application]..FileSystem_Entity (EntityID, Type, Name, Hash, Size, Path) VALUES (@p0, 'file', @p1, @p2, @p3, @p4); " +
			"INSERT INTO [Application]..FileSystem_EntityContent (EntityID, Data, ModifiedOn) VALUES (@p0, @p5, @p6)",
			id, Path.GetFileName(path.Replace('\\', '/')), hash, content.Length, path, Convert.ToBase64String(content), modifiedOn);
	}

	internal static void AddReport(string name, byte[] content, string modifiedOn = "2030-01-01 00:00:00")
	{
		StandIn.Sql("INSERT INTO [Application]..ReportInstaller (Path, Name, Hash, Size, Data, ModifiedOn) VALUES ('Reports', @p0, @p1, @p2, @p3, @p4)",
			name, content.GetMd5Hash(), content.Length, Convert.ToBase64String(content), modifiedOn);
	}

	/// <summary>
	/// A nonzero exit from run.sh fails the fixture, and with it every test in the class.
	/// </summary>
	static void RunScript(string command)
	{
		using (var process = Process.Start(new ProcessStartInfo("bash", Path.Combine(StandIn.Root, "run.sh") + " " + command) { UseShellExecute = false }))
		{
			process.WaitForExit();
			Assert.Equal(0, process.ExitCode);
		}
	}

	/// <summary>
	/// Stops the service after the class's last test.
	/// </summary>
	public void Dispose() => RunScript("stop");
}

public class ServiceTests : IClassFixture<ServiceFixture>
{
	const string Url = "http://127.0.0.1:8080/";
	/// <summary>
	/// One client serves all tests. With cookies off, a request carries only the Cookie header a
	/// test adds, so one test's session cookie never reaches another's request.
	/// </summary>
	static readonly HttpClient Client = new HttpClient(new HttpClientHandler { UseCookies = false });

	/// <summary>
	/// headers is a flat list of name and value pairs, such as Protocol_V2, true, Cookie, s=KEPT.
	/// TryAddWithoutValidation accepts the Cookie header as given, and the call blocks until the
	/// response arrives.
	/// </summary>
	static HttpResponseMessage Post(string path, string body, params string[] headers)
	{
		var request = new HttpRequestMessage(HttpMethod.Post, Url + path) { Content = new StringContent(body) };
		for (int i = 0; i < headers.Length; i += 2) request.Headers.TryAddWithoutValidation(headers[i], headers[i + 1]);
		return Client.SendAsync(request).Result;
	}

	/// <summary>
	/// Drops a leading byte order mark before the text is compared or decoded.
	/// </summary>
	static string Text(HttpResponseMessage response) => response.Content.ReadAsStringAsync().Result.TrimStart('\uFEFF');

	static string Get(string path) => Text(Client.GetAsync(Url + path).Result);

	/// <summary>
	/// The value is inserted unescaped, so callers pass it already XML-escaped, as in hi &amp;amp;
	/// bye.
	/// </summary>
	static string Xml(string category, string command, string name, string value) =>
		$"<Requests><Request><Attributes><Item Name=\"Category\">{category}</Item><Item Name=\"Command\">{command}</Item></Attributes>" +
		$"<Parameters><Item Name=\"{name}\">{value}</Item></Parameters></Request></Requests>";

	static DataSet Json(string category, string command, string parameters)
	{
		// The body is base64. The decoded bytes start with a 32-bit length N, and the next N bytes
		// are the DataBuffer array.
		var bytes = Convert.FromBase64String(Text(Post("json", $"[{{\"Category\":\"{category}\",\"Command\":\"{command}\",\"Parameters\":{parameters}}}]")));
		using (var reader = new BinaryReader(new MemoryStream(bytes)))
			return DataBuffer.ArrayToDataSet(reader.ReadBytes(reader.ReadInt32()));
	}

	/// <summary>
	/// Polls every 500 ms until done accepts the value or the time runs out. Either way it returns
	/// the last value read, so the caller's assertion shows what was seen.
	/// </summary>
	static T WaitFor<T>(Func<T> read, Func<T, bool> done, int seconds = 90)
	{
		var watch = Stopwatch.StartNew();
		T value = read();
		while (!done(value) && watch.Elapsed.TotalSeconds < seconds)
		{
			Thread.Sleep(500);
			value = read();
		}
		return value;
	}

	[Fact]
	public void XmlAnswersTheDataSetInBothFormsWithTheSessionCookie()
	{
		var response = Post("xml", Xml("Application", "ws_Echo", "Text", "hi &amp; bye"));
		// The session is the value of the s cookie: a header s=abc; path=/ gives abc.
		var session = response.Headers.GetValues("Set-Cookie").Single(c => c.StartsWith("s=")).Split(';')[0].Substring(2);
		// Without Protocol_V2, the body is a base64, compressed, serialized DataSet, and the
		// escaped &amp; arrives decoded as &.
		var ds = Serializer.Decompress<DataSet>(Convert.FromBase64String(Text(response)));
		Assert.Equal("hi & bye", ds.FirstRow().Item("Text"));
		Assert.Equal(session, ds.FirstRow().Item("SessionID"));

		// With the Protocol_V2 header, the service echoes it and encodes with Protocol_V2 inside
		// the compression. The s cookie sent here becomes the session, and Number keeps its
		// integer type.
		response = Post("xml", Xml("Application", "ws_Echo", "Text", "v2"), "Protocol_V2", "true", "Cookie", "s=KEPT");
		Assert.Equal("true", response.Headers.GetValues("Protocol_V2").Single());
		ds = Protocol_V2.Deserialize(Serializer.Decompress<byte[]>(Convert.FromBase64String(Text(response))));
		Assert.Equal("v2", ds.FirstRow().Item("Text"));
		Assert.Equal("KEPT", ds.FirstRow().Item("SessionID"));
		Assert.Equal(42, ds.FirstRow()["Number"]);

		// A failing procedure still gets a normal answer, holding an Error table.
		ds = Serializer.Decompress<DataSet>(Convert.FromBase64String(Text(Post("xml", Xml("Application", "ws_Broken", "a", "b")))));
		Assert.Equal("Error", ds.Tables[0].TableName);
		Assert.Contains("Missing", ds.FirstRow().Item("ErrorMessage"));
	}

	[Fact]
	public void JsonAnswersTheDataBufferForm()
	{
		// The client's SessionID is replaced by a GUID session the service makes, since no cookie
		// is sent.
		var ds = Json("Application", "ws_Echo", "{\"Text\":\"json\",\"SessionID\":\"PICKED\"}");
		Assert.Equal("json", ds.FirstRow().Item("Text"));
		Assert.True(Guid.TryParse(ds.FirstRow().Item("SessionID"), out _));
		Assert.Equal(42, ds.FirstRow()["Number"]);
	}

	[Fact]
	public void CategoryThatIsNoDatabaseRunsACSharpStoredProcedure()
	{
		// The Prefix parameter fills the plugin's field: four v/ routes plus Add 100 gives 104.
		var row = Json("Plugins", "ws_RouteCount", "{\"Prefix\":\"v/\"}").FirstRow();
		Assert.Equal(104, row["Count"]);
		Assert.False(string.IsNullOrEmpty(row.Item("SessionID")));

		// Two requests at once each run with their own parameters.
		var slow = Task.Run(() => Json("Plugins", "ws_RouteCount", "{\"Prefix\":\"v/\",\"Delay\":\"2000\"}"));
		Thread.Sleep(700);
		Assert.Equal(100, Json("Plugins", "ws_RouteCount", "{\"Prefix\":\"none/\"}").FirstRow()["Count"]);
		Assert.Equal(104, slow.Result.FirstRow()["Count"]);
	}

	[Fact]
	public void ApiV1AnswersObjectsArraysAndNestedSqlAndLogs()
	{
		// The object comes from the second result set's first row, with values as strings and the
		// sql: text expanded. An unknown route answers an empty body.
		Assert.Equal("{\"Id\":\"7\",\"Nested\":[{\"V\":\"1\"},{\"V\":\"2\"}]}", Get("api/v1/v/object?id=7"));
		Assert.Equal("[{\"Path\":\"v/array\"}]", Get("api/v1/v/array"));
		Assert.Equal("", Get("api/v1/v/unknown"));
		Assert.Equal("{\"Id\":\"9\"}", Get("api/v1/hyphen?the-id=9"));
		// v/array is logged with empty Params, and the v/object call is logged with id=7 and its
		// response.
		Assert.Equal(0, StandIn.Sql("SELECT COUNT(*) FROM API_RequestLog WHERE Route = 'v/array' AND Params <> ''").Rows[0][0]);
		var log = StandIn.Sql("SELECT DataProc, Params, Response FROM API_RequestLog WHERE Route = 'v/object' AND Params = 'id=7'").Rows[0];
		Assert.Equal("ws_ApiObject", log["DataProc"]);
		Assert.Contains("Nested", log["Response"].ToString());
	}

	[Fact]
	public void ApiV2StreamsEveryResultTypeAndLogsWhenAsked()
	{
		Assert.Equal("{\"Id\":\"8\",\"Nested\":[{\"V\":\"1\"},{\"V\":\"2\"}]}", Get("api/v2/v/object?id=8"));
		Assert.Equal("[{\"Path\":\"v/array\"}]", Get("api/v2/v/array"));
		// value_array answers a plain array of the first column's values.
		Assert.Equal("[\"x\",\"y\"]", Get("api/v2/v/values"));
		Assert.Equal("{}", Get("api/v2/v/empty"));
		Assert.Equal("", Get("api/v2/v/unknown"));
		Assert.Equal(0, StandIn.Sql("SELECT COUNT(*) FROM API_RequestLog WHERE Route = 'v/array' AND Params <> ''").Rows[0][0]);
		Assert.Equal(1, StandIn.Sql("SELECT COUNT(*) FROM API_RequestLog WHERE Route = 'v/object' AND Params = 'id=8'").Rows[0][0]);
		// v/empty was called but has LogResponse 0, so it must not be logged.
		Assert.Equal(0, StandIn.Sql("SELECT COUNT(*) FROM API_RequestLog WHERE Route = 'v/empty'").Rows[0][0]);
	}

	[Fact]
	public void ApiAnswers429PastTheRateLimit()
	{
		// From 127.0.0.2, so that the other tests' client stays under its limit.
		string Status()
		{
			// Binding the local end to a second loopback address makes the service see a different
			// client. Port 0 lets the system pick one, and with HTTP/1.0 the first line read is
			// the status line.
			using (var client = new TcpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0)))
			{
				client.Connect("127.0.0.1", 8080);
				var stream = client.GetStream();
				var request = Encoding.ASCII.GetBytes("GET /api/v2/v/values HTTP/1.0\r\nHost: 127.0.0.1\r\n\r\n");
				stream.Write(request, 0, request.Length);
				return new StreamReader(stream).ReadLine();
			}
		}

		// Sends 61 calls: the first 60 fit the default limit of 60 and the last is refused. This
		// relies on all of them falling in one window, with none sent earlier from that address.
		var statuses = Enumerable.Range(0, 61).Select(i => Status()).ToList();
		Assert.All(statuses.Take(60), s => Assert.Contains(" 200 ", s));
		Assert.Contains(" 429", statuses.Last());
	}

	[Fact]
	public void WebServiceFilesAreWrittenWhenTheirHashHolds()
	{
		var hello = Path.Combine(ServiceFixture.App, "TestFiles", "hello.txt");
		Assert.True(WaitFor(() => File.Exists(hello), done => done));
		Assert.Equal("hello from the database", File.ReadAllText(hello));
		// Single relies on the fixture having cleared old logs. The wait ends once bad.txt appears
		// in the log.
		var log = WaitFor(() => File.ReadAllText(Directory.GetFiles(ServiceFixture.App, "Log_*.txt").Single()), text => text.Contains("bad.txt"));
		Assert.Contains("UPDATE CANCELED", log);
		Assert.False(File.Exists(Path.Combine(ServiceFixture.App, "TestFiles", "bad.txt")));
	}

	[Fact]
	public void FilesAddedWhileTheServiceRunsAreWrittenAtTheNextPass()
	{
		// Waiting for the first pass's files first makes the rows added next fall to a later pass.
		// They carry a later ModifiedOn than the seeded rows, and the 150 s wait covers that pass.
		Assert.True(WaitFor(() => File.Exists(Path.Combine(ServiceFixture.App, "TestFiles", "hello.txt")) && File.Exists(Path.Combine(ServiceFixture.App, "bin/Reports/TestReports.dll")), done => done));
		var later = Encoding.UTF8.GetBytes("added while running");
		ServiceFixture.AddFile(1004, "WebService\\TestFiles\\later.txt", later, later.GetMd5Hash(), "2040-01-01 00:00:00");
		ServiceFixture.AddReport("LaterReports.dll", later, "2040-01-01 00:00:00");
		string[] written = { Path.Combine(ServiceFixture.App, "TestFiles", "later.txt"), Path.Combine(ServiceFixture.App, "bin/Reports/LaterReports.dll") };
		Assert.True(WaitFor(() => written.All(File.Exists), done => done, 150));
		Assert.All(written, file => Assert.Equal(later, File.ReadAllBytes(file)));
	}

	[Fact]
	public void SyncedStoredProcedureDllRuns()
	{
		// Calls the service only after the synced copy exists, so category SyncedProcs is answered
		// from that DLL.
		Assert.True(WaitFor(() => File.Exists(Path.Combine(ServiceFixture.App, "bin/StoredProcedures/SyncedProcs.dll")), done => done));
		Assert.Equal(104, Json("SyncedProcs", "ws_RouteCount", "{\"Prefix\":\"v/\"}").FirstRow()["Count"]);
	}

	[Fact]
	public void HighAvailabilityReportsAreLoaded()
	{
		// Reads every log together. The wait text also matches NotHighlyAvailable.dll, so the
		// DoesNotContain check is what tells the two rows apart.
		var log = WaitFor(() => string.Concat(Directory.GetFiles(ServiceFixture.App, "Log_*.txt").Select(File.ReadAllText)), text => text.Contains("HighlyAvailable.dll"));
		Assert.Contains("HighlyAvailable.dll", log);
		Assert.DoesNotContain("NotHighlyAvailable.dll", log);
	}

	[Fact]
	public void ReportQueueRunsReportsAndRecordsFailures()
	{
		Assert.True(WaitFor(() => File.Exists(Path.Combine(ServiceFixture.App, "bin/Reports/TestReports.dll")), done => done));
		// 501 names CsvReport and a Name parameter. 502 names a type the DLL lacks, which should
		// end as Report Failed with a NullReferenceException in ReportErrors.
		StandIn.Sql("INSERT INTO Reports..ReportQueue (Seq, ReportID, ReportName, ReportParams, ReportType, ReportProgID, ReportDataProc) VALUES " +
			"(501, 'R1', 'Good', '{\"Name\":\"widget\"}', 'csv', 'TestReports.dll, TestPlugins.CsvReport', 'rep_Test_Data'), " +
			"(502, 'R2', 'Bad', '{}', 'csv', 'TestReports.dll, TestPlugins.NoSuchReport', 'rep_Test_Data')");

		string StatusOf(int seq) => StandIn.Sql("SELECT Status FROM Reports..ReportQueue WHERE Seq = @p0", seq).Rows[0][0].ToString();
		Assert.Equal("Complete", WaitFor(() => StatusOf(501), s => s == "Complete"));
		Assert.Equal("Report Failed", WaitFor(() => StatusOf(502), s => s == "Report Failed"));
		var output = StandIn.Sql("SELECT FileData, Extension FROM Reports..ReportOutput WHERE Seq = 501").Rows[0];
		// rep_Test_Data returns widget and 2, which CsvReport writes as widget,2. FileData is
		// stored as base64.
		Assert.Equal("widget,2", Encoding.UTF8.GetString(Convert.FromBase64String(output["FileData"].ToString())));
		Assert.Equal("csv", output["Extension"]);
		Assert.Contains("NullReferenceException", StandIn.Sql("SELECT Message FROM Reports..ReportErrors WHERE Seq = 502").Rows[0][0].ToString());
	}

	[Fact]
	public void BackgroundWorkerQueueRunsWorkersAndRecordsFailures()
	{
		Assert.True(WaitFor(() => File.Exists(Path.Combine(ServiceFixture.App, "bin/BackgroundWorkers/TestWorkers.dll")), done => done));
		// 602 has no Text, so NoteWorker throws KeyNotFoundException and the row ends as Failed.
		StandIn.Sql("INSERT INTO [Application]..BackgroundWorkerQueue (Seq, SessionID, BackgroundWorkerFileName, BackgroundWorkerTypeName, BackgroundWorkerParams) VALUES " +
			"(601, 'WORKER-SESSION', 'TestWorkers.dll', 'TestPlugins.NoteWorker', '{\"Text\":\"from the worker\"}'), " +
			"(602, 'WORKER-SESSION', 'TestWorkers.dll', 'TestPlugins.NoteWorker', '{}')");

		string StatusOf(int seq) => StandIn.Sql("SELECT Status FROM [Application]..BackgroundWorkerQueue WHERE Seq = @p0", seq).Rows[0][0].ToString();
		Assert.Equal("Complete", WaitFor(() => StatusOf(601), s => s == "Complete"));
		Assert.Equal("Failed", WaitFor(() => StatusOf(602), s => s == "Failed"));
		var note = StandIn.Sql("SELECT Session, Data FROM [Application]..Notes WHERE Text = 'from the worker'").Rows[0];
		// The queue row's SessionID reaches the insert's @SessionID.
		Assert.Equal("WORKER-SESSION", note["Session"]);
		Assert.Equal(new byte[] { 1, 2 }, note["Data"]);
		Assert.Contains("KeyNotFoundException", StandIn.Sql("SELECT Message FROM [Application]..BackgroundWorkerErrors WHERE Seq = 602").Rows[0][0].ToString());
	}
}
