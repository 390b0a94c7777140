/*
 * Stand-in for the outside QADatabaseShared library, which can't be had here: the connection,
 * loader contract, base class and context through which the web service runs stored procedures
 * written in C#. Only the members the web service and its plug-ins call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Reflection;
using LinqToDB.Data;

namespace QADatabaseShared
{
	public class StoredProcedureConnection : DataConnection
	{
		public StoredProcedureConnection(string providerName, string connectionString) : base(providerName, connectionString)
		{
		}
	}

	public interface IStoredProcedureLoader
	{
		StoredProcedure LoadStoredProcedure(string assemblyName, string procedureName);
	}

	/// <summary>
	/// A procedure's parameters are its public instance fields, set by name before Execute runs.
	/// </summary>
	public abstract class StoredProcedure
	{
		public abstract DataSet Execute(StoredProcedureContext context);

		/// <summary>Sets every public field back to the value a new instance has.</summary>
		public void ResetFields()
		{
			var fresh = Activator.CreateInstance(GetType());
			foreach (var field in GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
				field.SetValue(this, field.GetValue(fresh));
		}
	}

	public class StoredProcedureContext : IDisposable
	{
		public StoredProcedureConnection Connection { get; private set; }
		public IStoredProcedureLoader StoredProcedureLoader { get; set; }
		public string SessionID { get; set; }

		public StoredProcedureContext(StoredProcedureConnection connection)
		{
			Connection = connection;
		}

		public DataSet Execute(string category, string command, Dictionary<string, object> arguments)
		{
			var procedure = StoredProcedureLoader?.LoadStoredProcedure(category, command);
			if (procedure == null)
				throw new InvalidOperationException("Stored procedure " + category + ".." + command + " was not found.");

			foreach (var argument in arguments)
			{
				var field = procedure.GetType().GetField(argument.Key, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
				if (field != null) field.SetValue(procedure, ConvertTo(argument.Value, field.FieldType));
			}

			return procedure.Execute(this);
		}

		private static object ConvertTo(object value, Type type)
		{
			var target = Nullable.GetUnderlyingType(type) ?? type;
			if (value == null || target.IsInstanceOfType(value)) return value;
			if (target == typeof(Guid)) return Guid.Parse(value.ToString());
			return Convert.ChangeType(value, target, new CultureInfo("en-US"));
		}

		public void Dispose()
		{
		}
	}
}
