/*
 * Holds one request that arrived as JSON, with a category, a command and string parameters. It
 * turns those parameters into typed values for a call. Values with a marker prefix are decoded
 * into a DataTable or a byte array, and an exact null marker becomes null. Procedures whose names
 * start with "ws_" also get the caller's session ID. ToString renders the request as an Exec line.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace WebService
{
    internal class JsonRequest : IDataRequest
    {
        public string Category { get; set; }
        public string Command { get; set; }
        public Dictionary<string, string> Parameters { get; set; }

        public string GetCategory()
        {
            return this.Category ?? "";
        }

        public string GetCommand()
        {
            return this.Command ?? "";
        }

        /// <summary>
        /// Parameter names are stripped by SafeSqlName. Two keys that strip to the same name, such
        /// as "a-b" and "ab", make Add throw ArgumentException.
        /// </summary>
        public Dictionary<string, object> GetParameters(string sessionID)
        {
            string procedureName = this.GetCommand();
            var parameters = this.Parameters;

            var parameterValues = new Dictionary<string, object>();

            if (parameters != null)
            {
                foreach (var parameter in parameters)
                {
                    string parameterName = Misc.SafeSqlName(parameter.Key);
                    object value = ParseParameterValue(parameter.Value);

                    parameterValues.Add(parameterName, value);
                }
            }

            // The indexer replaces any SessionID the client sent, so a "ws_" procedure always sees
            // the caller's own session.
            if (procedureName.StartsWith("ws_"))
            {
                parameterValues["SessionID"] = sessionID;
            }

            return parameterValues;

        }

        /// <summary>
        /// The markers are checked in order. "### table ###AAA..." has its base64 tail decoded and
        /// deserialized as a DataTable. "### bytes ###" yields raw bytes, and any other string is
        /// returned unchanged.
        /// </summary>
        private object ParseParameterValue(object value)
        {
            if (value == null)
            {
                return null;
            }
            else if (value.ToString().StartsWith("### table ###"))
            {
                string base64 = value.ToString().Substring("### table ###".Length);
                var bytes = Convert.FromBase64String(base64);
                var table = Serializer.FromBinary<DataTable>(bytes);
                return table;
            }
            else if (value.ToString().StartsWith("### bytes ###"))
            {
                string base64 = value.ToString().Substring("### bytes ###".Length);
                var bytes = Convert.FromBase64String(base64);
                return bytes;
            }
            else if (value.ToString() == "### null ###")
            {
                return null;
            }
            else return value;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("Exec ");
            sb.Append(Category);
            sb.Append("..");
            sb.Append(Command);
            bool first = true;

            foreach (var paramPair in Parameters ?? new Dictionary<string, string>())
            {
                string paramName = paramPair.Key;
                string paramValue = paramPair.Value;

                if (paramValue == null)
                {
                    paramValue = "NULL";
                }
                else
                {
                    if (paramValue.Length > 1000) paramValue = paramValue.Substring(0, 1000) + "...";
                    paramValue = paramValue.Replace("'", "''");
                }

                if (first) sb.Append(" "); else sb.Append(", ");

                sb.Append("@");
                sb.Append(paramName);
                sb.Append("='");
                sb.Append(paramValue);
                sb.Append("'");

                first = false;
            }

            return sb.ToString();
        }
    }
}
