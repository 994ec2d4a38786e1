// Stand-in for the interfaces of Windows' UPnP NAT COM library (NATUPNPLib, hnetcfg.dll) that NATControl uses:
// the NAT object, its static port mapping collection and one mapping.
using System.Collections;

namespace NATUPNPLib
{
    public interface UPnPNAT
    {
        /// <summary>The gateway's event source.</summary>
        INATEventManager NATEventManager { get; }

        /// <summary>The gateway's static port mappings.</summary>
        IStaticPortMappingCollection StaticPortMappingCollection { get; }
    }

    public interface INATEventManager
    {
    }

    /// <summary>
    /// Unlike NATUPNPLib's, this has no Item look-up by port and protocol.
    /// </summary>
    public interface IStaticPortMappingCollection : IEnumerable
    {
        int Count { get; }

        IStaticPortMapping Add(int lExternalPort, string bstrProtocol, int lInternalPort, string bstrInternalClient, bool bEnabled, string bstrDescription);

        void Remove(int lExternalPort, string bstrProtocol);
    }

    public interface IStaticPortMapping
    {
        string ExternalIPAddress { get; }
        int ExternalPort { get; }
        int InternalPort { get; }
        string Protocol { get; }
        string InternalClient { get; }
        bool Enabled { get; }
        string Description { get; }
    }
}
