/*
 * Runs batches of data requests against SQL Server and returns their results as one DataSet.
 * Execute routes each request by category: names in a fixed upper-cased set run as the stored
 * procedure category..command on a SqlConnection inside one transaction. Other categories go to a
 * StoredProcedureContext over a StoredProcedureConnection, which is not given that transaction. An
 * exception discards every collected result, rolls back the transaction if one is open and returns
 * a single-row "Error" table built by ExceptionDataSet. A second Execute overload turns a
 * dictionary or object into string parameters, and ExecuteSql runs raw SQL text on its own
 * connection.
 */
using QADatabaseShared;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace WebService
{
	public class QADataConnection : IDisposable
	{
		public string ConnectionString { get; set; }
		/// <summary>
		/// When this is false, only commands starting with "ws_" or "rep_" run. Other requests are
		/// skipped without an error and add no DataSet.
		/// </summary>
		public bool AllowSystemProcedures { get; set; }

		#region sql_databases

		/// <summary>
		/// Names are stored upper-cased, so lookups through ToUpper ignore case.
		/// </summary>
		private static HashSet<string> sql_databases = new HashSet<string>();

		static QADataConnection()
		{
			sql_databases.Add("Application".ToUpper());
			sql_databases.Add("Appointment".ToUpper());
			sql_databases.Add("AutomationTesting".ToUpper());
			sql_databases.Add("ClientStatistics".ToUpper());
			sql_databases.Add("Dashboards".ToUpper());
			sql_databases.Add("Dashboard".ToUpper());
			sql_databases.Add("Docs".ToUpper());
			sql_databases.Add("FW".ToUpper());
			sql_databases.Add("History".ToUpper());
			sql_databases.Add("HR".ToUpper());
			sql_databases.Add("Integration".ToUpper());
			sql_databases.Add("PatientPortal".ToUpper());
			sql_databases.Add("QA_API".ToUpper());
			sql_databases.Add("QA_BI".ToUpper());
			sql_databases.Add("QA_HL7".ToUpper());
			sql_databases.Add("QA_Image".ToUpper());
			sql_databases.Add("QA_Import".ToUpper());
			sql_databases.Add("QA_Import_CLAS".ToUpper());
			sql_databases.Add("QA_Pay".ToUpper());
			sql_databases.Add("QABilling".ToUpper());
			sql_databases.Add("QAClearing".ToUpper());
			sql_databases.Add("QADefault".ToUpper());
			sql_databases.Add("QAGeneralAdmin".ToUpper());
			sql_databases.Add("QAHosGenericDB".ToUpper());
			sql_databases.Add("QAInstaller".ToUpper());
			sql_databases.Add("QALearning".ToUpper());
			sql_databases.Add("QAMonitor".ToUpper());
			sql_databases.Add("QANutrition".ToUpper());
			sql_databases.Add("QAOrg".ToUpper());
			sql_databases.Add("QAParaclinical".ToUpper());
			sql_databases.Add("QAPlatform".ToUpper());
			sql_databases.Add("QAShop".ToUpper());
			sql_databases.Add("QATicketSystem".ToUpper());
			sql_databases.Add("QAValidation".ToUpper());
			sql_databases.Add("Reports".ToUpper());
			sql_databases.Add("Security".ToUpper());
			sql_databases.Add("SinglePractitioner".ToUpper());
			sql_databases.Add("QASLDMS".ToUpper());
			sql_databases.Add("QASFile".ToUpper());
			sql_databases.Add("Advertisment".ToUpper());
			sql_databases.Add("Notification".ToUpper());
			sql_databases.Add("QASMR".ToUpper());
			sql_databases.Add("Referal".ToUpper());
			sql_databases.Add("AutomationMarketing".ToUpper());
			sql_databases.Add("QASTASK".ToUpper());
			sql_databases.Add("Telemedicine".ToUpper());
			sql_databases.Add("Entities".ToUpper());
			sql_databases.Add("CustInfoDB".ToUpper());
			sql_databases.Add("ConversationDB".ToUpper());
			sql_databases.Add("LDMS".ToUpper());
			sql_databases.Add("QASInsuranceXML".ToUpper());
			sql_databases.Add("Surgical".ToUpper());
		}
		#endregion

		public QADataConnection(string connectionString)
		{
			this.ConnectionString = connectionString;
		}

		private bool SqlServerDatabaseExists(string databaseName)
		{
			return sql_databases.Contains(databaseName.ToUpper());
		}

		public DataSet Execute(IEnumerable<IDataRequest> queries, string sessionID)
		{
			List<DataSet> datasets = new List<DataSet>();

			// Recorded so the error table and the log name the request that was running when an
			// exception occurred.
			IDataRequest last_query = null;

			try
			{
				using (var connection = new StoredProcedureConnection("System.Data.SqlClient", this.ConnectionString))
				{
					using (SqlConnection sql_connection = new SqlConnection(this.ConnectionString))
					{
						sql_connection.Open();

						SqlTransaction current_transaction = null;
						try
						{
							// Only commands run through ProcessQuery are enlisted in this
							// transaction.
							current_transaction = sql_connection.BeginTransaction();


							foreach (IDataRequest query in queries)
							{
								string category = query.GetCategory();
								string command = query.GetCommand();
								
								if (!AllowSystemProcedures)
								{
									if (!command.StartsWith("ws_") && !command.StartsWith("rep_"))
										continue;
								}

								last_query = query;

								// For example, category "reports" becomes "REPORTS", is found in
								// the set, and runs as a SQL stored procedure. A category outside
								// the set goes to ProcessLinqProc.
								if (SqlServerDatabaseExists(category.ToUpper()))
								{
									var dataset_result = this.ProcessQuery(sql_connection, current_transaction, query, sessionID);
									datasets.Add(dataset_result);
								}
								else
								{
									var dataset_result = this.ProcessLinqProc(connection, query, sessionID);
									datasets.Add(dataset_result);
								}
							}


							// Commit happens only after every request has succeeded. Clearing the
							// variable means the catch blocks' Rollback is skipped once the
							// transaction has committed.
							current_transaction.Commit();
							current_transaction = null;
						}
						catch (SqlException ex)
						{
							string message = ex.Message;
							// Number -2 is SqlClient's timeout code. Here the driver message is
							// replaced by a fixed localized text for the client.
							if (ex.Number == -2) message = "Đường truyền bị gián đoạn. Vui lòng khởi động lại phần mềm. Và chờ trong giây lát. ";

							var error_dataset = ExceptionDataSet(ex, last_query, e_msg: message);

							// Partial results from earlier requests are dropped, so the caller
							// sees only the error table.
							datasets.Clear();
							datasets.Add(error_dataset);

							current_transaction?.Rollback();

							ErrorLog.WriteLine_Log(ex.ToString() + Environment.NewLine + last_query);
						}
						catch (Exception ex)
						{
							var error_dataset = ExceptionDataSet(ex, last_query, e_msg: ex.Message);

							datasets.Clear();
							datasets.Add(error_dataset);

							current_transaction?.Rollback();

							ErrorLog.WriteLine_Log(ex.ToString() + Environment.NewLine + last_query);
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Catches failures while opening either connection, before any transaction exists,
				// so there is nothing to roll back.
				var error_dataset = ExceptionDataSet(ex, last_query, e_msg: ex.Message);

				datasets.Clear();
				datasets.Add(error_dataset);

				ErrorLog.WriteLine_Log(ex.ToString() + Environment.NewLine + last_query);
			}

			// Zero results give an empty DataSet and a single result is returned unchanged. Two or
			// more are merged into a new DataSet through Misc.AppendDataSet.
			if (datasets.Count == 0) return new DataSet();
			else if (datasets.Count == 1) return datasets.First();
			else
			{
				var set = new DataSet();

				foreach (var ds in datasets)
				{
					Misc.AppendDataSet(set, ds);
				}

				return set;
			}
		}

		/// <summary>
		/// Runs outside the SqlTransaction above, so a later failure in the batch does not roll
		/// this work back through that transaction.
		/// </summary>
		private DataSet ProcessLinqProc(StoredProcedureConnection connection, IDataRequest query, string sessionID)
		{
			string category = query.GetCategory();
			string command = query.GetCommand();
			var arguments = query.GetParameters(sessionID);

			using (var currentObject = new StoredProcedureContext(connection))
			{
				// The loader and session must be set before Execute is called on the context.
				currentObject.StoredProcedureLoader = StoredProcedureLoader.Instance;
				currentObject.SessionID = sessionID;

				return currentObject.Execute(category, command, arguments);
			}
		}

		private DataSet ProcessQuery(SqlConnection connection, SqlTransaction transaction, IDataRequest query, string sessionID)
		{
			string category = query.GetCategory();
			string command = query.GetCommand();

			// The name "category..command" uses the database's default schema. For example,
			// category "Reports" with command "rep_X" runs Reports..rep_X.
			using (SqlCommand cmd = new SqlCommand(category + ".." + command, connection))
			{
				cmd.Transaction = transaction;
				cmd.CommandType = CommandType.StoredProcedure;
				// Allows 10 × 60 = 600 seconds before SqlClient raises a timeout, which surfaces
				// as SqlException number -2 above.
				cmd.CommandTimeout = 10 * 60;

				SqlCommandSetParameters(cmd, query, sessionID);

				using (SqlDataAdapter da = new SqlDataAdapter(cmd))
				{
					DataSet result = new DataSet();
					da.Fill(result);
					return result;
				}
			}

		}

		private void SqlCommandSetParameters(SqlCommand cmd, IDataRequest query, string sessionID)
		{
			var parameters_values = query.GetParameters(sessionID);

			foreach (var item in parameters_values)
			{
				string parameter_name = item.Key;
				object parameter_value = item.Value;

				// Chooses the SQL type from the value. A DataTable is sent as a table-valued
				// parameter, a byte[] as VarBinary, null as DBNull typed UniqueIdentifier, and
				// anything else as NVarChar. Each name gets an "@" prefix.
				if (parameter_value is DataTable)
					cmd.Parameters.Add("@" + parameter_name, SqlDbType.Structured).Value = parameter_value;
				else if (parameter_value is byte[])
					cmd.Parameters.Add("@" + parameter_name, SqlDbType.VarBinary).Value = parameter_value;
				else if (parameter_value == null)
					cmd.Parameters.Add("@" + parameter_name, SqlDbType.UniqueIdentifier).Value = DBNull.Value;
				else
					cmd.Parameters.Add("@" + parameter_name, SqlDbType.NVarChar).Value = parameter_value;
			}
		}

		/// <summary>
		/// Wraps one call in a JsonRequest. A string dictionary is copied, an object dictionary is
		/// converted through ConvertToString, and any other object's public properties become
		/// parameters named after the properties. Dictionary.Add throws on a duplicate key.
		/// </summary>
		public DataSet Execute(string database, string command, object args = null)
		{
			var parameters = new Dictionary<string, string>();

			JsonRequest item = new JsonRequest();
			item.Category = database;
			item.Command = command;
			item.Parameters = parameters;

			if (args != null)
			{
				if (args is IDictionary<string, string>)
				{
					var item_args = args as IDictionary<string, string>;
					foreach (var entry in item_args)
					{
						parameters.Add(entry.Key, entry.Value);
					}
				}
				else if (args is IDictionary<string, object>)
				{
					var item_args = args as IDictionary<string, object>;
					foreach (var entry in item_args)
					{
						parameters.Add(entry.Key, ConvertToString(entry.Value));
					}
				}
				else
				{
					var type = args.GetType();
					var properties = type.GetProperties();

					foreach (PropertyInfo property in properties)
					{
						string key = property.Name;
						string value = ConvertToString(property.GetValue(args));
						parameters.Add(key, value);
					}
				}
			}

			// Runs through the batch Execute, so the same routing, AllowSystemProcedures filter
			// and error table apply. The session ID is null.
			return Execute(new JsonRequest[] { item }, null);
		}

		private string ConvertToString(object value)
		{

			// The fixed en-US culture makes numbers and dates independent of the server culture.
			// For example, 1234.5m gives "1234.5", true gives "1", and null gives "".
			CultureInfo culture = new CultureInfo("en-US");

			if (value is DateTime) return ((DateTime) value).ToString(culture);
			if (value is decimal) return ((decimal) value).ToString(culture);
			if (value is double) return ((double) value).ToString(culture);
			if (value is short) return ((short) value).ToString(culture);
			if (value is int) return ((int) value).ToString(culture);
			if (value is long) return ((long) value).ToString(culture);
			if (value is float) return ((float) value).ToString(culture);
			if (value is ushort) return ((ushort) value).ToString(culture);
			if (value is uint) return ((uint) value).ToString(culture);
			if (value is ulong) return ((ulong) value).ToString(culture);

			if (value is bool) return ((bool) value) ? "1" : "0";

			return value?.ToString() ?? "";
		}

		/// <summary>
		/// Uses a fresh connection with no transaction or routing. Errors are logged and returned
		/// as an Error table whose developer text is the SQL string.
		/// </summary>
		public DataSet ExecuteSql(string sql)
		{
			try
			{
				using (var connection = new SqlConnection(this.ConnectionString))
				{
					connection.Open();

					using (SqlCommand cmd = connection.CreateCommand())
					{
						cmd.CommandText = sql;
						cmd.CommandTimeout = 10 * 60;

						using (SqlDataAdapter da = new SqlDataAdapter(cmd))
						{
							DataSet result = new DataSet();
							da.Fill(result);
							return result;
						}
					}
				}
			}
			catch (Exception ex)
			{
				ErrorLog.WriteLine(ex);
				return ExceptionDataSet(ex, sql);
			}
		}

		private DataSet ExceptionDataSet(Exception e, string sql)
		{
			return ExceptionDataSet(e.Message, sql, e.Source, e.StackTrace, e.HelpLink);
		}

		private DataSet ExceptionDataSet(Exception e, IDataRequest last_query, string e_msg = null)
		{
			if (e_msg == null) e_msg = e.Message;

			return ExceptionDataSet(e_msg, last_query?.ToString(), e.Source, e.StackTrace, e.HelpLink);
		}

		/// <summary>
		/// Builds one row in a table named "Error". ErrorMessage and Message both hold message, and
		/// Procedure and MessageDev both hold messageDev.
		/// </summary>
		private DataSet ExceptionDataSet(string message, string messageDev, string source, string stackTrace, string helpLink)
		{
			DataTable table = new DataTable("Error");
			table.Columns.Add("ErrorMessage");
			table.Columns.Add("Procedure");
			table.Columns.Add("Message");
			table.Columns.Add("MessageDev");
			table.Columns.Add("Source");
			table.Columns.Add("StackTrace");
			table.Columns.Add("HelpLink");

			DataRow row = table.NewRow();
			row["ErrorMessage"] = message;
			row["Procedure"] = messageDev;
			row["Message"] = message;
			row["MessageDev"] = messageDev;
			row["Source"] = source;
			row["StackTrace"] = stackTrace;
			row["HelpLink"] = helpLink;

			table.Rows.Add(row);

			var ds = new DataSet();
			ds.Tables.Add(table);

			return ds;
		}

		public void Dispose()
		{

		}

	}
}
