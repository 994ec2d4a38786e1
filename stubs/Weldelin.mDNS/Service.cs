// Stand-in for Weldelin.mDNS.Service and the device/host types it carries: one resolved service instance.
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Weldelin.mDNS
{
    public class Service
    {
        /// <summary>The instance name (the publisher's name, e.g. the machine name).</summary>
        public string Name { get; set; }

        /// <summary>The host name the instance runs on (its SRV target).</summary>
        public string ServiceName { get; set; }

        public int Port { get; set; }

        public Device PhysicalDevice { get; set; }

        /// <summary>The TXT record's key=value pairs.</summary>
        public Dictionary<string, string> Properties { get; set; }

        internal bool SameAs(Service other)
        {
            return other.Name == Name && other.ServiceName == ServiceName && other.Port == Port
                && other.PhysicalDevice.HostNameIP4.DisplayName == PhysicalDevice.HostNameIP4.DisplayName
                && other.Properties.Count == Properties.Count && !other.Properties.Except(Properties).Any();
        }
    }

    /// <summary>The machine a service runs on.</summary>
    public class Device
    {
        public HostName HostNameIP4 { get; set; }
    }

    /// <summary>An address of a machine.</summary>
    public class HostName
    {
        public HostName(IPAddress address)
        {
            Address = address;
        }

        public IPAddress Address { get; private set; }

        /// <summary>The address as text, e.g. 192.168.1.20.</summary>
        public string DisplayName
        {
            get { return Address.ToString(); }
        }
    }
}
