/*
 * A list of servers with a case-insensitive Guid lookup that returns the first match or null.
 */
using System;
using System.Collections.Generic;
using elnoTo.Common;
namespace elnoTo
{
    class ServerList : List<Server>
    {
        public Server FindServerByGuid(string GUID)
        {
            foreach (Server s in this)
                if (s.GUID.ToLower() == GUID.ToLower())
                    return s;
            return null;
        }
    }
}
