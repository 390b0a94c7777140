/*
 * Parses an XML request body into requests and writes all their results back as one base64 string.
 * Result sets are merged into a single DataSet first. The DataSet is then either encoded with
 * Protocol_V2 before compressing, or compressed directly, depending on a request header.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Web;
using System.Data.SqlClient;
using System.Runtime.Serialization.Formatters.Binary;

namespace WebService
{
    public class XmlDataAccessHandler : DataAccessHandlerBase
    {
        protected override IEnumerable<IDataRequest> ParseRequestBody(string body)
        {
            return XmlRequestCollection.FromXml(body);
        }

        protected override void ResponseWriteResult(HttpContext context, IList<DataSet> resultSet)
        {
            DataSet ds = new DataSet();

            // Every table of every result is moved into ds and renamed there, which leaves the
            // source DataSets without tables.
            foreach (var rs in resultSet)
            {
                Misc.AppendDataSet(ds, rs);
            }

            // fastcgi-mono-server4 hands the Protocol_V2 header on as Protocol-V2.
            bool isV2 = ConvertSafe.ToBoolean(context.Request.Headers["Protocol_V2"] ?? context.Request.Headers["Protocol-V2"]);

            if (isV2)
            {
                // The response header tells the caller which encoding the body uses.
                context.Response.Headers.Add("Protocol_V2", "true");

                byte[] data = Protocol_V2.Serialize(ds);
                // The Protocol_V2 bytes are themselves passed through BinaryFormatter and GZip by
                // Compress before base64 encoding.
                byte[] compressedData = Serializer.Compress(data);
                var toWrite = Convert.ToBase64String(compressedData);
                context.Response.Write(toWrite);
            }
            else
            {
                byte[] compressedData = Serializer.Compress(ds);
                var toWrite = Convert.ToBase64String(compressedData);
                context.Response.Write(toWrite);
            }
        }
    }
}
