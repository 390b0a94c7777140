/*
 * Helpers for building parameter names and merging result sets into one DataSet.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml.Linq;

namespace WebService
{
    public class Misc
    {
        public static string SafeSqlName(string name)
        {
            string result = "";

            foreach (var ch in name)
            {
                if (Char.IsLetterOrDigit(ch) || ch == '_')
                {
                    result += ch;
                }
            }

            return result;
        }

        public static void AppendDataSet(DataSet target, DataSet source)
        {
            // The tables are copied to an array first, because removing them while enumerating the
            // collection would change it.
            var tables = source.Tables.Cast<DataTable>().ToArray();

            foreach (var table in tables)
            {
                // A DataTable can belong to only one DataSet, so it is removed from source before
                // being added to target.
                source.Tables.Remove(table);

                string tableName = "Table";

                // Names follow the target's count: "Table", then "Table1", "Table2". An "Error"
                // table keeps its name only if it arrives first.
                if (target.Tables.Count > 0) tableName += target.Tables.Count.ToString();
                else if (table.TableName == "Error") tableName = "Error";

                table.TableName = tableName;
                target.Tables.Add(table);
            }
        }
         
    }
}
