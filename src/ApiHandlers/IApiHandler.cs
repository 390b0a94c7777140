/*
 * Serves a request path, fetching named parameter values through a lookup function and writing
 * output to a stream.
 */
using System;
using System.IO;
using System.Web;

namespace WebService.ApiHandlers
{
    public interface IApiHandler
    {
        void ProcessRequest(string path, Func<string, string> getParamValue, Stream inputStream, Stream outputStream);
    }
}
