/*
 * Handles a web request, given a database connection string and the request body text.
 */
using System.Web;

namespace WebService
{
    public interface IDataAccessHandler
    {
        void ProcessRequest(HttpContext context, string connectionString, string body);
    }
}
