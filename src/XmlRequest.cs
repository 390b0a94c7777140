/*
 * Holds one request that arrived as XML, as named sections of name and value pairs. Category and
 * command are read from the "Attributes" section and parameters from the "Parameters" section.
 * GetParameters turns the text values back into null, a DataTable, a byte array or a string, using
 * the IsNull, IsTable and Type fields that NameValuePair records. Each instance gets its own
 * random Id.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace WebService {
    internal class XmlRequest: IDataRequest {

        public Guid Id { get; set; }

        public Dictionary<string, NameValueCollection> Sections { get; private set; }
        
        public XmlRequest()
        {
            Id = Guid.NewGuid();
            Sections = new Dictionary<string, NameValueCollection>();
        }

        /// <summary>
        /// Reading a section that does not exist creates and stores an empty one, so the indexer
        /// never returns null.
        /// </summary>
        public NameValueCollection this[string section]
        {
            get
            {
                NameValueCollection nvc;
                if (!Sections.TryGetValue(section, out nvc))
                {
                    nvc = new NameValueCollection();
                    Sections.Add(section, nvc);
                }
                
                return nvc;
            }
        }

        public override string ToString()
        {
            var sb = new StringBuilder();

            // A missing attribute yields an empty pair whose Value is "", so these are never null.
            string category = this["Attributes"]["Category"].Value;
            string command = this["Attributes"]["Command"].Value;
            NameValueCollection parms = this["Parameters"];

            sb.Append("Exec ");

            sb.Append(category);
            sb.Append("..");
            sb.Append(command);

            bool first = true;

            foreach (NameValuePair pair in parms)
            {
                string paramName = pair.Name;
                string paramValue = pair.Value;

                // A null pair keeps an empty Value, so IsNull is checked to print NULL instead of
                // ''.
                if (pair.IsNull) paramValue = null;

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

        public string GetCategory()
        {
            try
            {
                // With the indexers returning empty sections and pairs, a missing category gives
                // "". The catch returns "" for any exception instead.
                return this["Attributes"]["Category"].Value ?? "";
            }
            catch
            {
            }

            return "";
        }

        public string GetCommand()
        {
            try
            {
                return this["Attributes"]["Command"].Value ?? "";
            }
            catch
            {
            }

            return "";
        }

        public Dictionary<string, object> GetParameters(string sessionID)
        {
            string procedureName = this.GetCommand();

            var parameters = this["Parameters"];

            var parameterValues = new Dictionary<string, object>();

            // The section indexer never returns null, so this block always runs, including the
            // SessionID step.
            if (parameters != null)
            {
                foreach (var parameter in parameters)
                {
                    string name = parameter.Name;
                    // Type holds the short name NameValuePair recorded, so "Byte[]" lowercases to
                    // "byte[]".
                    string type = parameter.Type.ToLower();
                    string value = parameter.Value;

                    name = Misc.SafeSqlName(name);

                    if (parameter.IsNull)
                    {
                        value = null;
                    }

                    if (value == null)
                    {
                        parameterValues.Add(name, null);
                    }
                    else if (parameter.IsTable) {
                        // Tables are decoded with FromBinary, which accepts only a DataTable and
                        // the types it writes beside it.
                        var dataTable = Serializer.FromBinary<DataTable>(Convert.FromBase64String(value));
                        parameterValues.Add(name, dataTable);

                    }
                    else if(type == "byte[]")
                    {
                        byte[] bytes = Convert.FromBase64String(value);
                        parameterValues.Add(name, bytes);
                    }
                    else
                    {
                        // Every other value, including numbers typed "Int32", stays a string here.
                        parameterValues.Add(name, value);
                    }
                }

                if (procedureName.StartsWith("ws_"))
                {
                    // The indexer replaces any SessionID the client sent with the caller's session
                    // ID.
                    parameterValues["SessionID"] = sessionID;
                }

            }

            return parameterValues;
        }
    }
}
