/*
 * Handles requests whose body is a JSON array of requests, and writes all result sets as one
 * Base64 string, with each set's bytes preceded by their Int32 length.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text.Json;
using System.Web;
using System.Web.Script.Serialization;
using System.Xml.Serialization;

namespace WebService
{
	public class JsonDataAccessHandler : DataAccessHandlerBase
	{
		public JsonDataAccessHandler()
		{
		}

		protected override IEnumerable<IDataRequest> ParseRequestBody(string body)
		{
			return JsonSerializer.Deserialize<JsonRequest[]>(body);
		}

		protected override void ResponseWriteResult(HttpContext context, IList<DataSet> resultSet)
		{
			using (MemoryStream stream = new MemoryStream())
			using (BinaryWriter writer = new BinaryWriter(stream))
			{
				foreach (var item in resultSet)
				{
					var bytes = DataBuffer.DataSetToArray(item);

					// The length prefix lets a reader split the stream back into sets. For
					// example, sets of 120 and 80 bytes give 4+120+4+80 = 208 bytes before
					// encoding.
					writer.Write(bytes.Length);
					writer.Write(bytes);
				}

				var outputString = Convert.ToBase64String(stream.ToArray());

				context.Response.Write(outputString);
			}


		}
	}

}
