using System;
using System.IO;
using System.Web;
using System.Web.Configuration;
using WebService.ApiHandlers;
using WebService.RateLimiting;

namespace WebService
{
    /// <summary>
    /// The one handler registered in Web.config: POST /xml and POST /json go to the data access
    /// handlers, /api/v1/&lt;route&gt; and /api/v2/&lt;route&gt; to the API handlers behind the rate limiter.
    /// </summary>
    public class RequestHandler : IHttpHandler
    {
        private static readonly RateLimiter rateLimiter = new RateLimiter(new RateLimitConfig(
            WebConfigurationManager.AppSettings["RateLimitMaxRequests"],
            WebConfigurationManager.AppSettings["RateLimitTimeWindow"]));

        public bool IsReusable => true;

        public void ProcessRequest(HttpContext context)
        {
            string connectionString = WebConfigurationManager.ConnectionStrings["DB"].ConnectionString;
            string path = context.Request.Path.Trim('/');
            IDataAccessHandler dataAccessHandler = null;
            IApiHandler apiHandler = null;

            if (path.Equals("xml", StringComparison.OrdinalIgnoreCase)) dataAccessHandler = new XmlDataAccessHandler();
            else if (path.Equals("json", StringComparison.OrdinalIgnoreCase)) dataAccessHandler = new JsonDataAccessHandler();
            else if (path.StartsWith("api/v1/", StringComparison.OrdinalIgnoreCase)) apiHandler = new ApiHandlerVer1(connectionString);
            else if (path.StartsWith("api/v2/", StringComparison.OrdinalIgnoreCase)) apiHandler = new ApiHandlerVer2(connectionString);

            if (dataAccessHandler != null && context.Request.HttpMethod == "POST")
            {
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                dataAccessHandler.ProcessRequest(context, connectionString, body);
            }
            else if (apiHandler != null)
            {
                if (rateLimiter.IsRateLimitExceeded(context.Request.UserHostAddress))
                {
                    context.Response.StatusCode = 429;
                    return;
                }

                context.Response.ContentType = "application/json";
                apiHandler.ProcessRequest(path.Substring("api/v1/".Length),
                    name => context.Request.QueryString[name] ?? context.Request.Form[name],
                    context.Request.InputStream, context.Response.OutputStream);
            }
            else
            {
                context.Response.StatusCode = 404;
            }
        }
    }
}
