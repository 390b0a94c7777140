/*
 * Serves an API call by looking the request path up in a route table, running the stored procedure
 * that the route names with parameters read from the request, and writing the result to the output
 * stream as JSON. In the result, the first table's ResultType picks the JSON shape and the second
 * table supplies the data. Any cell that starts with "sql:" is run as a further query and expanded
 * the same way, so nesting can recurse. Whether or not a route matched, the request is then logged
 * through sp_API_RequestLog_Insert, on the same connection that is opened for each request.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace WebService.ApiHandlers
{
    public class ApiHandlerVer1 : IApiHandler
    {
        public string ConnectionString { get; set; }

        public ApiHandlerVer1(string connectionString)
        {
            this.ConnectionString = connectionString;
        }

        public void ProcessRequest(string path, Func<string, string> getParamValue, Stream input, Stream output)
        {
            string responseStr = "";

            using (var db = new QADataConnection(ConnectionString))
            {
                db.AllowSystemProcedures = true;

                string apiDataProc = "";
                string apiMethod = "";
                Dictionary<string, string> paramValues = new Dictionary<string, string>();


                DataSet ds = db.Execute("QA_API", "sp_API_Route_Get", new { path });
                var routeRow = ds.FirstRow();
                if (routeRow != null)
                {
                    apiDataProc = routeRow.Item("DataProc") ?? "";
                    apiMethod = routeRow.Item("Method") ?? "";
                    // Params holds a comma-separated list of request parameter names. Empty
                    // entries are dropped, so "a,,b," yields a and b.
                    var pnames = (routeRow.Item("Params") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                    // Get Parameters from input.
                    foreach (var p in pnames)
                    {
                        // Hyphens become underscores only in the procedure parameter key, while
                        // the original name is used to read the value: "report-id" is read as
                        // report-id and passed as report_id. Two names that map to the same key
                        // make Dictionary.Add throw.
                        var pn = p.Replace("-", "_");
                        var pv = getParamValue(p);
                        paramValues.Add(pn, pv);
                    }
                    
                    DataSet dsx = db.Execute("QA_API", apiDataProc, paramValues);

                    var obj = ProcessDataSet(db, dsx);

                    // ProcessTableAsArray is a lazy iterator, so its rows and any nested sql:
                    // queries run while Serialize walks them. That is why this call sits inside
                    // the using block, while db is still open.
                    string jsonString = JsonSerializer.Serialize(obj);
                    StreamWrite(output, jsonString);

                    // When no route matches, responseStr stays empty and nothing is written to
                    // output.
                    responseStr = jsonString;
                }

                // requestParams and dataProcParams both receive the same key=value pairs joined
                // with &, for example report_id=5&page=2.
                db.Execute("QA_API", "sp_API_RequestLog_Insert", new
                {
                    path, 
                    apiDataProc, 
                    requestParams = string.Join("&", paramValues.Select(v=>v.Key + "=" + v.Value).ToArray()),
                    dataProcParams = string.Join("&", paramValues.Select(v=>v.Key + "=" + v.Value).ToArray()),
                    responseStr
                });

            }
        }

        /// <summary>
        /// leaveOpen keeps the caller's stream open after the writer is disposed, and disposing the
        /// writer flushes the text into that stream.
        /// </summary>
        private void StreamWrite(Stream stream, string value)
        {
            using (StreamWriter sw = new StreamWriter(stream, Encoding.UTF8, 1024, leaveOpen: true))
            {
                sw.Write(value);
            }
        }

        /// <summary>
        /// Reads ResultType from the first row of the first table and shapes the second table by
        /// it: "object" gives one dictionary from the first row, "array" gives one dictionary per
        /// row, and any other value gives an empty dictionary that serializes as {}.
        /// </summary>
        private object ProcessDataSet(QADataConnection db, DataSet ds )
        {
            string resultType = ds.FirstRow().Item("ResultType");
            var table = ds.SecondTable();

            if (resultType == "object")
            {
                return DataTableAsObject(db, table);
            }
            else if (resultType == "array")
            {
                return ProcessTableAsArray(db, table);
            }

            return new Dictionary<string, string>();
        }

        private IEnumerable<object> ProcessTableAsArray(QADataConnection db, DataTable table)
        {
            var rows = table.Rows.Cast<DataRow>();
            foreach (DataRow row in rows)
            {
                yield return DataRowAsObject(db, table, row);
            }
        }

        private Dictionary<string, object> DataTableAsObject(QADataConnection db, DataTable table)
        {
            return DataRowAsObject(db, table, table.FirstRow());
        }

        /// <summary>
        /// Maps each column name to its cell text, with null becoming an empty string. Each value
        /// passes through ProcessValue, so a "sql:" cell turns into a nested object or array.
        /// </summary>
        private Dictionary<string, object> DataRowAsObject(QADataConnection db, DataTable table, DataRow row)
        {
            return table.Columns.Cast<DataColumn>()
                .Select(c => new { key = c.ColumnName, value = ProcessValue(db, row[c]?.ToString()  ?? "") })
                .ToDictionary(v => v.key, v => v.value);
        }

        /// <summary>
        /// For a value such as "sql:select ...", the first four characters are removed and the rest
        /// is run as SQL. Its result must follow the same two-table ResultType layout.
        /// </summary>
        private object ProcessValue(QADataConnection db, string value)
        {
            if (value.StartsWith("sql:"))
            {
                var sql = value.Substring(4);
                var ds = db.ExecuteSql(sql);
                return ProcessDataSet(db, ds);
            }

            return value;
        }
    }
}
