/*
 * Stand-in for the outside ServerShared library, which can't be had here: the report,
 * background-worker and data-service contracts that plug-ins implement, and the RequestCollection
 * that a worker hands to its data services. Only the members the web service and its plug-ins call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Linq;

namespace ServerShared
{
	public interface IReport
	{
		ReportResult Generate(DataSet data, string reportType);
	}

	public class ReportResult
	{
		public byte[] Data { get; set; }
		public string Extension { get; set; }
	}

	public interface IDataServices
	{
		DataSet Execute(DataAccess.RequestCollection requests);
	}

	public interface IBackgroundWorker
	{
		void Initialize(IDataServices dataServices, Dictionary<string, object> parameters);
		void Process();
	}
}

namespace ServerShared.DataAccess
{
	/// <summary>
	/// Stored-procedure calls, each a Category (database), a Command and its parameters, written by
	/// ToXml as &lt;Requests&gt;&lt;Request&gt; elements whose sections hold &lt;Item&gt; name/value pairs.
	/// </summary>
	public class RequestCollection
	{
		private readonly List<XElement> requests = new List<XElement>();

		/// <param name="parameters">a dictionary of names and values, or an object whose properties are the parameters</param>
		public void Add(string category, string command, object parameters = null)
		{
			var items = new XElement("Parameters");
			if (parameters is IDictionary dictionary)
			{
				foreach (DictionaryEntry entry in dictionary) items.Add(Item(entry.Key.ToString(), entry.Value));
			}
			else if (parameters != null)
			{
				foreach (var property in parameters.GetType().GetProperties()) items.Add(Item(property.Name, property.GetValue(parameters, null)));
			}
			requests.Add(new XElement("Request",
				new XElement("Attributes", Item("Category", category), Item("Command", command)),
				items));
		}

		public string ToXml()
		{
			return new XElement("Requests", requests).ToString(SaveOptions.DisableFormatting);
		}

		private static XElement Item(string name, object value)
		{
			string text = "";
			if (value is DataTable table)
			{
				using (var stream = new MemoryStream())
				{
					new BinaryFormatter().Serialize(stream, table);
					text = Convert.ToBase64String(stream.ToArray());
				}
			}
			else if (value is byte[] bytes) text = Convert.ToBase64String(bytes);
			else if (value is bool flag) text = flag ? "1" : "0";
			else if (value is IFormattable formattable) text = formattable.ToString(null, new CultureInfo("en-US"));
			else if (value != null) text = value.ToString();

			return new XElement("Item",
				new XAttribute("Name", name),
				new XAttribute("Type", (value ?? "").GetType().Name),
				new XAttribute("IsNull", value == null),
				new XAttribute("IsTable", value is DataTable),
				text);
		}
	}
}
