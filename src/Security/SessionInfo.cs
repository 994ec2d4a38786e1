/*
 * Holds a list of 64-bit ids, a label, and the local time at which the constructor ran.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace elnoTo.Security
{
    class SessionInfo
    {
        public List<UInt64> Ids = new List<UInt64>();
        public string Label = "";
        public DateTime Created = DateTime.MinValue;
        
        public SessionInfo()
        {
            this.Created = DateTime.Now;
        }
    }
}
