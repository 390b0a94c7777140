/*
 * Serves one data request from start to finish and provides helpers for JSON, logging and data
 * readers. ProcessRequest reads the "s" cookie, or issues a new one, to get a session id. A
 * subclass then parses the body into requests, one QADataConnection runs them, and the subclass
 * writes the single resulting DataSet to the response. A failure during the run is replaced by a
 * one-row "Error" table. CustomJsonWriter streams JSON token by token and uses one flag to decide
 * when a comma is due, while ErrorLog appends text to a per-day file in the application folder.
 */
using System;
using System.IO;
using System.Web;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Diagnostics;
using System.Web.Hosting;
using LinqToDB;
using LinqToDB.Data;
using DataModels;

namespace System.Text.Json
{
	/// <summary>
	/// 提供方法使用 JavaScriptSerializer
	/// </summary>
	public class JsonSerializer
	{
		/// <summary>
		/// 將值轉換成 JSON 字串
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		public static string Serialize(object value)
		{
			// Each call builds a fresh serializer with default settings. Unlike Deserialize, the
			// output is held to JavaScriptSerializer's default length limit, and a larger result
			// throws.
			return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(value);
		}
		/// <summary>
		/// 將字串解譯為物件
		/// </summary>
		/// <typeparam name="TValue"></typeparam>
		/// <param name="json"></param>
		/// <returns></returns>
		public static TValue Deserialize<TValue>(string json)
		{
			var js = new System.Web.Script.Serialization.JavaScriptSerializer();
			// Raising the limit to int.MaxValue keeps large request bodies from being rejected by
			// the default maximum length.
			js.MaxJsonLength = int.MaxValue;
			return js.Deserialize<TValue>(json);
		}
	}
}

namespace WebService
{
	/// <summary>
	/// Writes JSON straight to a TextWriter without building a tree, and checks nothing except when
	/// to put a comma, so callers must call the Write methods in valid JSON order. For example,
	/// StartObject, PropertyName "a", Number 1, PropertyName "b", Number 2, EndObject writes
	/// {"a":1,"b":2}.
	/// </summary>
	public class CustomJsonWriter
	{
		private readonly TextWriter _writer;
		/// <summary>
		/// Set after a complete value or a closing bracket to mean the next item needs a comma
		/// first; cleared once that comma is written.
		/// </summary>
		private bool _separatorRequired = false;

		public CustomJsonWriter(TextWriter writer)
		{
			_writer = writer;
		}

		public void WriteStartObject()
		{
			WriteSeparatorIfNeeded();
			_writer.Write('{');
		}

		public void WriteEndObject()
		{
			_writer.Write('}');
			_separatorRequired = true;
		}

		public void WriteStartArray()
		{
			WriteSeparatorIfNeeded();
			_writer.Write('[');
		}

		public void WriteEndArray()
		{
			_writer.Write(']');
			_separatorRequired = true;
		}

		/// <summary>
		/// Because the flag is cleared here, the value after the colon gets no comma, while the
		/// next property name after that value does.
		/// </summary>
		public void WritePropertyName(string propertyName)
		{
			WriteSeparatorIfNeeded();

			_writer.Write('"');
			EscapeString(propertyName, _writer);
			_writer.Write('"');
			_writer.Write(':');
		}

		public void WriteStringValue(string value)
		{
			WriteSeparatorIfNeeded();

			_writer.Write('"');
			EscapeString(value, _writer);
			_writer.Write('"');
			_separatorRequired = true;
		}

		public void WriteNumberValue(int value)
		{
			WriteSeparatorIfNeeded();
			_writer.Write(value);
			_separatorRequired = true;
		}

		public void WriteNumberValue(long value)
		{
			WriteSeparatorIfNeeded();
			_writer.Write(value);
			_separatorRequired = true;
		}

		public void WriteNumberValue(float value)
		{
			WriteSeparatorIfNeeded();
			_writer.Write(value.ToString("G"));
			_separatorRequired = true;
		}

		public void WriteNumberValue(double value)
		{
			WriteSeparatorIfNeeded();
			_writer.Write(value.ToString("G"));
			_separatorRequired = true;
		}

		public void WriteNumberValue(decimal value)
		{
			WriteSeparatorIfNeeded();
			_writer.Write(value);
			_separatorRequired = true;
		}

		public void WriteBooleanValue(bool value)
		{
			WriteSeparatorIfNeeded();
			_writer.Write(value ? "true" : "false");
			_separatorRequired = true;
		}

		public void WriteNullValue()
		{
			WriteSeparatorIfNeeded();
			_writer.Write("null");
			_separatorRequired = true;
		}

		public void WriteDateValue(DateTime value)
		{
			WriteSeparatorIfNeeded();

			_writer.Write('"');
			_writer.Write(value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ"));
			_writer.Write('"');
			_separatorRequired = true;
		}

		public void WriteDateValue(DateTimeOffset value)
		{
			WriteSeparatorIfNeeded();

			_writer.Write('"');
			// The K specifier appends the value's own offset, such as +08:00.
			_writer.Write(value.ToString("yyyy-MM-ddTHH:mm:ss.fffK"));
			_writer.Write('"');
			_separatorRequired = true;
		}

		public void WriteGuidValue(Guid value)
		{
			WriteSeparatorIfNeeded();

			_writer.Write('"');
			_writer.Write(value.ToString());
			_writer.Write('"');
			_separatorRequired = true;
		}

		private void WriteSeparatorIfNeeded()
		{
			// The flag is cleared on every path, so two commas are never written in a row. Start
			// tokens also leave it false, so the first item inside a new object or array has no
			// leading comma.
			if (_separatorRequired)
				_writer.Write(',');

			_separatorRequired = false;
		}

		private void EscapeString(string value, TextWriter writer)
		{
			// Quote, backslash, newline, carriage return and tab are replaced, other control
			// characters become \u escapes, and every other character is written unchanged. A
			// null value throws once the foreach starts.
			foreach (char c in value)
			{
				switch (c)
				{
					case '"': writer.Write("\\\""); break;
					case '\\': writer.Write("\\\\"); break;
					case '\n': writer.Write("\\n"); break;
					case '\r': writer.Write("\\r"); break;
					case '\t': writer.Write("\\t"); break;
					default:
						if (c < ' ') writer.Write("\\u" + ((int)c).ToString("x4")); else writer.Write(c);
						break;
				}
			}
		}
	}

	public abstract class DataAccessHandlerBase:IDataAccessHandler
	{
		/// <summary>
		/// 取得連線工作階段識別碼 (Cookie - s)
		/// </summary>
		/// <param name="context"></param>
		/// <returns></returns>
		private string CreateSession(HttpContext context)
		{
			// 讀取 Cookie
			if(context.Request.Cookies["s"] != null)
				return context.Request.Cookies["s"].Value;
			// 產生新的 SessionID
			string session = Guid.NewGuid().ToString().ToUpper();
			// 寫回 Response Cookies
			context.Response.Cookies["s"].Value = session;
			// 傳回 SessionID
			return session;
		}
		/// <summary>
		/// 取得連線工作階段識別碼
		/// </summary>
		/// <param name="context"></param>
		/// <returns></returns>
		private string GetSessionID(HttpContext context)
		{
			// 取得 SessionID
			string session = CreateSession(context);
			// 傳回 SessionID
			return session;
		}

		protected abstract IEnumerable<IDataRequest> ParseRequestBody(string body);

		protected abstract void ResponseWriteResult(HttpContext context, IList<DataSet> resultSet);

		/// <summary>
		/// The order is fixed as session, parse, execute, then write, and the subclass supplies
		/// only the parse and write steps.
		/// </summary>
		public virtual void ProcessRequest(HttpContext context, string connectionString, string body)
		{
			// 執行結果資料集
			var resultSet = new List<DataSet>();
			// 工作階段識別碼:參考會話狀態
			string sessionID = GetSessionID(context);
			// 解析與驗證指令邏輯
			IEnumerable<IDataRequest> dataRequests = ParseRequestBody(body);
			// ParseRequestBody runs before this try, so an exception it throws escapes
			// ProcessRequest. If it returns a lazy sequence, though, errors raised while Execute
			// enumerates it land in the catch below.
			try
			{
				using (var qaDataConnection = new QADataConnection(connectionString))
				{
					// 依序執行指定指令
					DataSet dataSet = qaDataConnection.Execute(dataRequests, sessionID);
					// 附加到結果歸檔裡
					resultSet.Add(dataSet);
				}
			}
			catch (Exception e)
			{
				var dataSet = ExceptionDataSet(e);
				// Clear covers a failure that comes after the Add, such as Dispose throwing at the
				// end of the using block. In that case the response carries only the error set.
				resultSet.Clear();
				resultSet.Add(dataSet);
			}
			// Reached on success and failure alike, always with exactly one DataSet in the list.
			ResponseWriteResult(context, resultSet);
		}
		/// <summary>
		/// 異常資料集
		/// </summary>
		/// <param name="e"></param>
		/// <returns></returns>
		protected DataSet ExceptionDataSet(Exception e)
		{
			// Columns are added without a type, so they hold strings. ErrorMessage and Message
			// both receive e.Message, MessageDev receives the full ToString text including inner
			// exceptions and the stack trace, and Procedure is left empty.
			var myTable=new DataTable("Error");
			myTable.Columns.Add("ErrorMessage");//錯誤訊息
			myTable.Columns.Add("Procedure");//控制項訊息
			myTable.Columns.Add("Message");//執行控制項訊息
			myTable.Columns.Add("MessageDev");//執行控制項訊息(開發)

			myTable.Columns.Add("Source");//錯誤類型
			myTable.Columns.Add("StackTrace");//堆疊追查
			myTable.Columns.Add("HelpLink");//哪一段錯誤

			var row = myTable.NewRow();
			row["ErrorMessage"] = e.Message;
			row["Procedure"] = "";
			row["Message"] = e.Message;
			row["MessageDev"] = e.ToString();

			row["Source"] = e.Source;
			row["StackTrace"] = e.StackTrace;
			row["HelpLink"] = e.HelpLink;

			myTable.Rows.Add(row);
			var result = new DataSet();
			result.Tables.Add(myTable);
			return result;
		}
	}

	public class ErrorLog
	{
		private static readonly object fileLock = new object();

		/// <summary>
		/// The text starts with a blank line and a local timestamp line, followed by the
		/// exception's ToString output. No trailing newline is added, unlike WriteLine.
		/// </summary>
		public static void Write(Exception e)
		{
			string str = "";
			str += Environment.NewLine;
			str += $"{DateTime.Now.ToString()}{Environment.NewLine}";
			str += e.ToString();
			Write(str);
		}

		public static void WriteLine(Exception e)
		{
			string str = "";
			str += Environment.NewLine;
			str += $"{DateTime.Now.ToString()}{Environment.NewLine}";
			str += e.ToString();
			Write(str + Environment.NewLine);
		}

		/// <summary>
		/// Uses the same layout as WriteLine(Exception) but for a plain message; ToString on a
		/// string returns it unchanged.
		/// </summary>
		public static void WriteLine_Log(string e)
		{
			string str = "";
			str += Environment.NewLine;
			str += $"{DateTime.Now.ToString()}{Environment.NewLine}";
			str += e.ToString();
			Write(str + Environment.NewLine);
		}

		public static void Write(string value)
		{
			System.Diagnostics.Debug.Write(value);
			//以日期命名檔名
			var logFileName = "Log_" + $"{DateTime.Now.ToString("yyyyMMdd")}" + ".txt";
			// One file is kept per local day, named Log_ plus the yyyyMMdd date, and the clock is
			// read at each write. Entries logged around midnight can therefore split across two
			// files.
			var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, logFileName);
			lock (fileLock) File.AppendAllText(path, value);//檔案不存在時會建立新檔案
		}

		public static void WriteLine(string value)
		{
			Write(value + Environment.NewLine);
		}
		/// <summary>
		/// A call with a single string binds to Write(string value), not to this overload, so text
		/// containing braces is written as is rather than formatted.
		/// </summary>
		public static void Write(string format, params object[] arg)
		{
			Write(string.Format(format, arg));
		}
		public static void WriteLine(string format, params object[] arg)
		{
			WriteLine(string.Format(format, arg));
		}
	}

	/// <summary>
	/// 提供 IDataReader 擴充方法
	/// </summary>
	public static class DataReaderExtensions
	{
		/// <summary>
		/// 取得指定欄位值
		/// </summary>
		/// <param name="dataReader">IDataReader 物件 (實作建構)</param>
		/// <param name="columnName">欄位名稱</param>
		/// <returns></returns>
		public static object GetFieldValue(this IDataReader dataReader, string columnName)
		{
			// GetValue returns the raw field, which is DBNull.Value rather than null for an SQL
			// NULL.
			int ordinal;
			try
			{
				ordinal = dataReader.GetOrdinal(columnName);
			}
			catch (IndexOutOfRangeException)
			{
				ordinal = -1;
			}
			if (ordinal == -1)
				return null;
			else
				return dataReader.GetValue(ordinal);
		}
	}
}
