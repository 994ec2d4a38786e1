// Stand-in for Weldelin.mDNS.ServicePublisher: advertises one service instance (name, type, port, address, TXT
// properties) over mDNS until disposed, through Makaretu.Dns.Multicast's ServiceDiscovery.
using System;
using System.Collections.Generic;
using System.Net;
using Makaretu.Dns;

namespace Weldelin.mDNS
{
    public class ServicePublisher : IDisposable
    {
        private readonly Discovery discovery;
        private ServiceProfile profile;

        public ServicePublisher(Discovery discovery, string name, ushort port, string serviceType, IPAddress address, Dictionary<string, string> properties)
        {
            this.discovery = discovery;
            profile = new ServiceProfile(new DomainName(new[] { name }), new DomainName(serviceType), port, new[] { address });
            foreach (KeyValuePair<string, string> property in properties)
                profile.AddProperty(property.Key, property.Value ?? "");
            discovery.Sd.Advertise(profile);
            discovery.Sd.Announce(profile);
        }

        public void Dispose()
        {
            if (profile == null)
                return;
            try
            {
                discovery.Sd.Unadvertise(profile);
            }
            catch (ObjectDisposedException)
            {
            }
            profile = null;
        }
    }
}
