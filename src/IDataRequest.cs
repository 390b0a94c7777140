/*
 * Describes a data request as a category, a command and named parameters built for a given session
 * ID.
 */
using System.Collections.Generic;

namespace WebService
{
    public interface IDataRequest
    {
        string GetCategory();
        string GetCommand();

        Dictionary<string, object> GetParameters(string sessionID);
    }
}
