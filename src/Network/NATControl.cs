/*
 * Creates and refreshes one inbound TCP port mapping on a UPnP-capable router, with settings read
 * from the server configuration. AutomaticallySetPorts checks whether UPnP is enabled, picks the
 * LAN and WAN ports and hands them to SetPorts. SetPorts waits briefly for the router's mapping
 * collection, removes any mapping left under this device's name, then adds a new one that points
 * at the local IPv4 address. All of this goes through the shared NAT instance and the cached
 * Mappings collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NATUPNPLib;
using elnoTo.Common;
namespace elnoTo.Network
{
    public static class NATControl
    {
        /// <summary>
        /// One COM instance, created when the type is initialized and shared by every call.
        /// Mappings reads its collection from here.
        /// </summary>
        public static NATUPNPLib.UPnPNAT NAT = new UPnPNATClass();

        /// <summary>
        /// An enumerator of port mappings. 
        /// </summary>
        public static NATUPNPLib.IStaticPortMappingCollection Mappings
        {
            get
            {
                // Only a non-null collection is cached. A null result or a swallowed exception
                // leaves the field null, so the next access queries the router again.
                if (mappings == null)
                {
                    try
                    {
                        // The collection is read only when the event manager is present. Any
                        // exception from either property is discarded, so Mappings stays null.
                        if (NAT.NATEventManager != null)
                        {
                            mappings = NAT.StaticPortMappingCollection;
                        }
                    }
                    catch
                    {
                    }
                }
                return mappings;

            }
        }
        private static NATUPNPLib.IStaticPortMappingCollection mappings = null;

        public static void AutomaticallySetPorts()
        {
            if (ServerState.Config.GetBoolParameter(ParameterNames.UPnPIsEnabled))
            {
                Int32 wanPort = ServerState.Config.GetIntParameter(ParameterNames.PortNumber);
                Int32 lanPort = ServerState.Config.GetIntParameter(ParameterNames.RTSPPort);
                // A WAN port of 0 means the router exposes the same number as the LAN port.
                if (wanPort == 0)
                    wanPort = lanPort;

                Logger.LogVerbose("Automatically configuring port mappings, lan port " + lanPort + " to wan port " + wanPort);
                // SetPorts logs its own failures, and its return value is not used here.
                SetPorts(wanPort, lanPort);
                return;
            }
            Logger.LogVerbose("Port mappings are disabled");
        }

        public static bool SetPorts(int wanPort, int lanPort)
        {
            //Try the operation a few times
            for (int i = 0; i < 3 && Mappings == null; i++)
            {
                // Waits up to three times for 2 seconds each (6 seconds at most), re-reading
                // Mappings before each wait. The loop exits as soon as the collection appears.
                System.Threading.Thread.Sleep(2000);
            }

            //Compute a unique mapping name from the device id
            string UUID = ServerState.Config.GetParameter(ParameterNames.DeviceID).Replace("-", "").Replace(":", "");
            // The name uses the last six characters of the device id after removing separators.
            // For example, "AB-CD-EF-12-34-56" becomes "ABCDEF123456" and then "iHSPort123456". A
            // shorter id is used whole.
            string thisName = "iHSPort" + UUID.Substring(Math.Max(0, UUID.Length - 6));

            if (Mappings != null)
            {
                //Check to see if this session is already registered.
                //Since delete takes an external port as a param we just need to check if this session is already registered, and if so remove it
                try
                {
                    Int32 previousPort = 0;
                    // If several mappings carry this name, only the last one's external port is
                    // kept and removed.
                    foreach (NATUPNPLib.IStaticPortMapping mapping in Mappings)
                    {
                        if (mapping.Description == thisName)
                            previousPort = mapping.ExternalPort;
                    }

                    if (previousPort != 0)
                    {
                        //Remove the port mapping
                        Logger.LogVerbose("Attempting to remove port mapping named '" + thisName + "' on port " + previousPort);
                        // Removes only the TCP mapping on that external port. A failure is logged
                        // and does not stop the add below.
                        Mappings.Remove(previousPort, "TCP");
                        Logger.LogVerbose("Port mapping removed.");
                    }
                }
                catch (Exception)
                {
                    Logger.LogVerbose("NAT Previous Mapping Removal Error: ");
                }

                try
                {
                    //Get the localhost ip address
                    System.Net.IPAddress localHostIPAddress = Utils.GetLocalhostIP4Address();
                    if (localHostIPAddress != null)
                    {
                        Logger.LogVerbose("Attempting to set up a port mapping with UPnP (" + lanPort + " @ " + localHostIPAddress.ToString() + " > " + wanPort + ") named " + thisName);
                        // Maps the external wanPort to lanPort on this machine, enabled, with
                        // thisName as its description so a later call can find it and replace it.
                        NATUPNPLib.IStaticPortMapping mapping = Mappings.Add(wanPort, "TCP", lanPort, localHostIPAddress.ToString(), true, thisName);
                        Logger.LogVerbose("Port mapping succeeded.");
                        return true;
                    }
                    else
                    {
                        Logger.LogVerbose("The localhost IPAddress took by elnoTo is invalid");
                        return false;
                    }
                }
                catch (Exception e)
                {
                    Logger.LogVerbose("Port mapping added failed with the following message: " + e.ToString());
                }
            }
            else
            {
                Logger.LogVerbose("Port mapping service is not available.");
            }
            // Reached when no collection is available or the add threw.
            return false;
        }
    }
}
