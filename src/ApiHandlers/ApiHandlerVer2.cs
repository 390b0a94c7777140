using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;

namespace WebService.ApiHandlers
{
    public class ApiHandlerVer2 : IApiHandler
    {
        public string ConnectionString { get; set; }

        public ApiHandlerVer2(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public void ProcessRequest(string path, Func<string, string> getParamValue, Stream input, Stream output)
        {
            var c = new ApiRequestContext
            {
                Path = path,
                InputStream = input,
                OutputStream = output,
                GetParamValue = getParamValue,
            };

            FetchRoutingInformation(c);
            // A path with no route has no procedure to run: it answers empty, as in version 1.
            if (c.RouteProcName == "") return;
            ProcessApiRequest(c);
        }

        private void FetchRoutingInformation( ApiRequestContext context)
        {
            var dataProc = "";
            var paramList = new Dictionary<string, string>();
            var logResponse = false;

            ExecuteStoredProcedure(context, "sp_API_Route_Get", new Dictionary<string, string>() { {"Path", context.Path} }, (reader) =>
            {
                if (reader.Read())
                {
                    dataProc = ConvertSafe.ToString(reader.GetFieldValue("DataProc"));
                    var paramNames = ConvertSafe.ToString(reader.GetFieldValue("Params")).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    logResponse = ConvertSafe.ToBoolean(reader.GetFieldValue("LogResponse"));

                    foreach (var param in paramNames)
                    {
                        // Convert parameter names with '-' (hyphen) into '_' (underscore) since
                        // some databases may not accepte a '-' in parameter names.
                        var paramKey = param.Replace("-", "_");
                        // Get the value of the parameter from the URL and plae it in the into the
                        // parameter list.
                        var paramValue = context.GetParamValue(param);
                        paramList.Add(paramKey, paramValue);
                    }
                }
            });

            context.RouteProcName = dataProc;
            context.RouteParameters = paramList;
            context.LogResponse = logResponse;
        }

        private void ProcessApiRequest(ApiRequestContext apiContext)
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (StreamWriter streamWriter = new StreamWriter(memoryStream, Encoding.UTF8, 1024, true))
                {
                    var customJsonWriter = new CustomJsonWriter(streamWriter); // Custom JSON writer
                    ExecuteDataProcedure(apiContext, customJsonWriter);
                }

                string responseString = Encoding.UTF8.GetString(memoryStream.ToArray());
                LogRequest(apiContext, responseString);

                // Send response
                memoryStream.Position = 0;
                memoryStream.CopyTo(apiContext.OutputStream);
            }
        }

        private void ExecuteDataProcedure(ApiRequestContext apiContext, CustomJsonWriter jsonWriter)
        {
            var storedProcedure = apiContext.RouteProcName;
            var paramList = apiContext.RouteParameters;
            ExecuteStoredProcedure(apiContext, storedProcedure, paramList, (reader) =>
            {
                ProcessDataReader(apiContext, reader, jsonWriter);
            });
        }

        private void ProcessDataReader(ApiRequestContext context, SqlDataReader reader, CustomJsonWriter jsonWriter)
        {
            // Get the first record with the metadata
            if (reader.Read())
            {
                var resultType = ConvertSafe.ToString(reader.GetFieldValue("ResultType"));
                if (resultType == "object")
                {
                    reader.NextResult();
                    WriteDataReaderToObject(context, reader, jsonWriter);
                }
                else if (resultType == "array" || resultType == "object_array")
                {
                    reader.NextResult();
                    WriteDataReaderToArray(context, reader, jsonWriter, WriteDataReaderToObject);
                }
                else if (resultType == "value_array")
                {
                    reader.NextResult();
                    WriteDataReaderToArray(context, reader, jsonWriter, WriteDataReaderToValue);
                }
            }
            else // No records found
            {
                jsonWriter.WriteStartObject();
                jsonWriter.WriteEndObject();
            }
        }

        /// <summary>
        /// Writes the result set of the <paramref name="reader"/> into the <paramref name="jsonWriter"/>
        /// as a JSON array of the result set reading until the end of the result set using 
        /// the <paramref name="writeFunc"/>.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="reader"></param>
        /// <param name="jsonWriter"></param>
        /// <param name="writeFunc"></param>
        private void WriteDataReaderToArray(ApiRequestContext context, SqlDataReader reader, CustomJsonWriter jsonWriter, Func<ApiRequestContext, SqlDataReader, CustomJsonWriter, bool> writeFunc)
        {
            jsonWriter.WriteStartArray();
            while (writeFunc(context, reader, jsonWriter));
            jsonWriter.WriteEndArray();
        }

        /// <summary>
        /// Writes the next record of the <paramref name="reader"/> into the
        /// <paramref name="jsonWriter"/> as a JSON Object.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="reader"></param>
        /// <param name="jsonWriter"></param>
        /// <returns>TRUE if there's more records to be written, FALSE otherwise.</returns>
        private bool WriteDataReaderToObject(ApiRequestContext context, SqlDataReader reader, CustomJsonWriter jsonWriter)
        {
            if (!reader.Read())
                return false;

            jsonWriter.WriteStartObject();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                string columnName = reader.GetName(i);
                object value = reader.IsDBNull(i) ? null : reader.GetValue(i);
                jsonWriter.WritePropertyName(columnName);
                WriteJsonValue(context, jsonWriter, value);
            }
            jsonWriter.WriteEndObject();

            return true;
        }

        /// <summary>
        /// Writes the next recrod from <paramref name="reader"/> into the <paramref name="jsonWriter"/>
        /// as a simple JSON value. Used when the data is just an array of 'string' for example, as all
        /// javascript variable have name whereas simple JSON arrays contain only values.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="reader"></param>
        /// <param name="jsonWriter"></param>
        /// <returns>TRUE is there's more data to be written, FALSE otherwise.</returns>
        private bool WriteDataReaderToValue(ApiRequestContext context, SqlDataReader reader, CustomJsonWriter jsonWriter)
        {
            if (!reader.Read())
                return false;

            object value = reader.IsDBNull(0) ? null : reader.GetValue(0);
            WriteJsonValue(context, jsonWriter, value);

            return true;
        }

        /// <summary>
        /// Outputs the value to the stream using the proper conversion and failbacks, to replace DBNull
        /// objects with empty strings and converts the rest to string.
        /// To allow building nested results if the value converted out is a string and has
        /// the "sql:" prefix, the value is treated as a nested SQL query.
        /// </summary>
        /// <param name="jsonWriter"></param>
        /// <param name="value"></param>
        private void WriteJsonValue(ApiRequestContext context, CustomJsonWriter jsonWriter, object value)
        {
            if (value is string stringValue && stringValue.StartsWith("sql:"))
            {
                var newSql = stringValue.Substring(4).Trim();
                System.Diagnostics.Debug.WriteLine(newSql);
                ExecuteNestedSqlQuery(context, newSql, jsonWriter);
            }
            else if (value is string)
            {
                jsonWriter.WriteStringValue((string)value);
            }
            else if (value == null)
            {
                jsonWriter.WriteStringValue("");
            }
            else
            {
                jsonWriter.WriteStringValue(value.ToString());
            }
        }

        private void ExecuteNestedSqlQuery(ApiRequestContext context, string sql, CustomJsonWriter jsonWriter)
        {
            using (var conn = new SqlConnection(ConnectionString))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    using (var reader = cmd.ExecuteReader())
                    {
                        ProcessDataReader(context, reader, jsonWriter);
                    }
                }
            }
        }

        private void ExecuteStoredProcedure(ApiRequestContext context, string storedProcedure, IDictionary<string, string> paramList, Action<SqlDataReader> processResults)
        {
            using (var conn = new SqlConnection(ConnectionString))
            {
                conn.Open();
                using (var cmd = new SqlCommand(storedProcedure, conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = storedProcedure;
                    AddParameters(cmd, paramList);

                    using (var reader = cmd.ExecuteReader())
                    {
                        processResults(reader);
                    }
                }
            }
        }

        private void AddParameters(SqlCommand command, IDictionary<string, string> paramList)
        {
            if (paramList != null)
            {
                foreach (var param in paramList)
                {
                    command.Parameters.AddWithValue("@" + param.Key, param.Value == null ? (object)DBNull.Value : param.Value);
                }
            }
        }

        private void LogRequest(ApiRequestContext context, string responseString)
        {
            if (context.LogResponse)
            {
                var paramList = context.RouteParameters;
                var paramString = String.Join("&", paramList.Select(v => v.Key + "=" + v.Value));

                ExecuteStoredProcedure(context, "sp_API_RequestLog_Insert", new Dictionary<string, string>
                {
                    { "Route", context.Path},
                    { "DataProc", context.RouteProcName},
                    { "Params", paramString},
                    { "Request", paramString},
                    { "Response", responseString},
                }, (reader) => { });
            }
        }

        private class ApiRequestContext
        {
            public string Path { get; set; }
            public Stream InputStream { get; set; }
            public Stream OutputStream { get; set; }
            public string RouteProcName { get; set; }
            public IDictionary<string, string> RouteParameters { get; set; }
            public bool LogResponse { get; set; }
            public Func<string, string> GetParamValue { get; set; }
        }
    }
}
