using System;
using System.Data;
using System.Linq;
using System.Security.Cryptography;

namespace WebService
{
    public static class DataExtensions
    {
        /// <summary>The first row of the first table, or null.</summary>
        public static DataRow FirstRow(this DataSet dataSet)
        {
            return dataSet.Tables.Count > 0 ? dataSet.Tables[0].FirstRow() : null;
        }

        /// <summary>The second table, or null.</summary>
        public static DataTable SecondTable(this DataSet dataSet)
        {
            return dataSet.Tables.Count > 1 ? dataSet.Tables[1] : null;
        }

        public static DataRow FirstRow(this DataTable table)
        {
            return table.Rows.Count > 0 ? table.Rows[0] : null;
        }

        /// <summary>The column's value as text, null for DBNull.</summary>
        public static string Item(this DataRow row, string columnName)
        {
            object value = row[columnName];
            return value is DBNull ? null : value.ToString();
        }

        /// <summary>The MD5 of the bytes as "0x" and 32 hex digits, the form of FileSystem_Entity.Hash.</summary>
        public static string GetMd5Hash(this byte[] bytes)
        {
            using (var md5 = MD5.Create())
            {
                return "0x" + string.Concat(md5.ComputeHash(bytes).Select(b => b.ToString("X2")));
            }
        }
    }
}
