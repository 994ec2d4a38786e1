// Stand-in for UPnPNATClass, the COM class of Windows' UPnP NAT library (hnetcfg.dll), and for the router it talks to:
// the router is a device that cannot be had here, so this object is the gateway itself. It keeps the static port
// mappings it is given (one table for the process, as the router keeps one table), replaces a mapping added again
// on the same external port and protocol, and refuses to remove one it does not have, as the router does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace NATUPNPLib
{
    public class UPnPNATClass : UPnPNAT, INATEventManager
    {
        private static readonly StaticPortMappingCollection mappings = new StaticPortMappingCollection();

        public INATEventManager NATEventManager
        {
            get { return this; }
        }

        public IStaticPortMappingCollection StaticPortMappingCollection
        {
            get { return mappings; }
        }
    }

    internal class StaticPortMapping : IStaticPortMapping
    {
        public string ExternalIPAddress { get; set; }
        public int ExternalPort { get; set; }
        public int InternalPort { get; set; }
        public string Protocol { get; set; }
        public string InternalClient { get; set; }
        public bool Enabled { get; set; }
        public string Description { get; set; }
    }

    internal class StaticPortMappingCollection : IStaticPortMappingCollection
    {
        private readonly List<IStaticPortMapping> list = new List<IStaticPortMapping>();

        public int Count
        {
            get { lock (list) return list.Count; }
        }

        public IStaticPortMapping Add(int lExternalPort, string bstrProtocol, int lInternalPort, string bstrInternalClient, bool bEnabled, string bstrDescription)
        {
            var mapping = new StaticPortMapping
            {
                ExternalIPAddress = "",
                ExternalPort = lExternalPort,
                Protocol = bstrProtocol,
                InternalPort = lInternalPort,
                InternalClient = bstrInternalClient,
                Enabled = bEnabled,
                Description = bstrDescription
            };
            lock (list)
            {
                list.RemoveAll(m => m.ExternalPort == lExternalPort && string.Equals(m.Protocol, bstrProtocol, StringComparison.OrdinalIgnoreCase));
                list.Add(mapping);
            }
            return mapping;
        }

        public void Remove(int lExternalPort, string bstrProtocol)
        {
            lock (list)
            {
                if (list.RemoveAll(m => m.ExternalPort == lExternalPort && string.Equals(m.Protocol, bstrProtocol, StringComparison.OrdinalIgnoreCase)) == 0)
                    throw new ArgumentException("No such port mapping: " + lExternalPort + "/" + bstrProtocol);
            }
        }

        public IEnumerator GetEnumerator()
        {
            lock (list) return list.ToList().GetEnumerator();
        }
    }
}
