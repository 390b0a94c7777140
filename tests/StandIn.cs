using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;

/// <summary>The SQL Server stand-in that run.sh test starts: SQL batches, and procedures added to its data folder.</summary>
static class StandIn
{
	public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
	public static readonly string ConnectionString = ConfigurationManager.ConnectionStrings["DB"].ConnectionString;

	static string FindRoot(string folder) => File.Exists(Path.Combine(folder, "run.sh")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd('/')));

	/// <summary>Runs a batch and returns its first result set, or null.</summary>
	public static DataTable Sql(string sql, params object[] values)
	{
		using (var connection = new SqlConnection(ConnectionString))
		using (var command = new SqlCommand(sql, connection))
		{
			for (int i = 0; i < values.Length; i++) command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
			var ds = new DataSet();
			new SqlDataAdapter(command).Fill(ds);
			return ds.Tables.Count > 0 ? ds.Tables[0] : null;
		}
	}

	public static void Procedure(string database, string name, string sql)
	{
		var folder = Path.Combine(Root, ".run", "data", "procedures", database);
		Directory.CreateDirectory(folder);
		File.WriteAllText(Path.Combine(folder, name + ".sql"), sql);
	}
}
