using System;
using System.Collections.Generic;
using elnoTo.Common.Transcoding;

namespace elnoToDLNAControl
{
    /// <summary>
    /// Announces this server as a DLNA media server and finds the media renderers on the network (SSDP).
    /// The announcing and the search come with issue #9.
    /// </summary>
    class DeviceHost
    {
        public delegate void OnDeviceAddedDelegate(UPNPRendererDevice device);

        public delegate void OnDeviceRemovedDelegate(string UDN);

        public event OnDeviceAddedDelegate OnDeviceAdded;

        public event OnDeviceRemovedDelegate OnDeviceRemoved;

        private readonly Dictionary<string, UPNPRendererDevice> knownDevices = new Dictionary<string, UPNPRendererDevice>();

        /// <summary>The renderers found, by UDN.</summary>
        public Dictionary<string, UPNPRendererDevice> KnownDevices
        {
            get
            {
                lock (knownDevices)
                {
                    return new Dictionary<string, UPNPRendererDevice>(knownDevices);
                }
            }
        }

        /// <summary>Announces the media server (HTTP port, version, server GUID); returns its device GUID (lastGuid when given).</summary>
        public string Register(string lastGuid, int httpPort, string version, string serverGuid)
        {
            throw new NotImplementedException("issue #9");
        }

        public void Unregister(string guid, int reason)
        {
            throw new NotImplementedException("issue #9");
        }

        public void StartListeningForDLNARenderers()
        {
            throw new NotImplementedException("issue #9");
        }

        public void StopListeningForDLNARenderers()
        {
            throw new NotImplementedException("issue #9");
        }
    }
}
