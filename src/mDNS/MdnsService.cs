/*
 * Publishes this server over mDNS and keeps ServerState.Servers in step with the other servers
 * that appear and disappear on the network. The constructor creates the discovery object and hooks
 * its resolved and lost events. StartPublishing subscribes to a service type and announces this
 * machine under the same type, with version, web port and GUID properties that OnServiceResolved
 * reads back from peers. StopPublishing, also called by Dispose, tears down the publisher and then
 * discovery. Discovery is created only in the constructor, so a stopped instance cannot start
 * again.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Weldelin.mDNS;
using elnoTo.Agents;

namespace elnoTo.mDNS
{
	internal class MdnsService : IDisposable
	{
		public delegate void ActivationResultHandler(bool success);

		public event ActivationResultHandler ActivationResultChanged;

		delegate void DataReceivedHandler(string data);

		const int BufferSize = 1024;
		string _serviceText;
		Discovery discovery = null;
		ServicePublisher publisher = null;
		public byte[] Buffer = new byte[BufferSize];
		public bool IsStarted = false;
		public StringBuilder LogBuilder = new StringBuilder();
		string _lastData = "";
		bool _stopped = false;

		public MdnsService()
		{
			try
			{
				discovery = new Discovery();
			}
			catch (Exception ex)
			{
				Common.Logger.LogVerbose("mDNS discovery could not be created: " + ex.ToString());
				// On failure discovery stays null and no handlers are attached, so a later
				// StartPublishing fails inside its try block and reports failure.
				return;
			}

			discovery.ServiceResolved += new Discovery.ServiceResolvedDelegate(OnServiceResolved);
			discovery.ServiceLost += new Discovery.ServiceLostDelegate(OnServiceLost);
		}

		void OnServiceLost(Service e)
		{
			try
			{
				var servicename = e.Name;

				// Walking backwards lets Remove run without skipping the next entry. Every server
				// whose ServiceName matches without regard to case is removed, and clients are
				// notified once for each removal.
				for (int i = ServerState.Servers.Count - 1; i >= 0; i--)
				{
					Common.Server server = ServerState.Servers[i];
					if (server.ServiceName.ToLower() == servicename.ToLower())
					{
						ServerState.Servers.Remove(server);
						LogServers();
						elnoTo.WCF.HomeServerService.NotifySyncServersChanged();
					}
				}
			}
			catch (Exception exc)
			{
				Common.Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(41378) + exc.ToString());
			}
		}
		private void OnServiceResolved(Service e)
		{
			Common.Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(41449) + e.Name);
			try
			{
				var srvr = new Common.Server();
				srvr.ServiceName = e.Name;
				srvr.Host = e.ServiceName;

				srvr.Port = e.Port;
				srvr.IP = e.PhysicalDevice.HostNameIP4.DisplayName;
				// These three keys are the ones StartPublishing writes for this server's own
				// announcement. A non-numeric web port throws, and the server is then logged as an
				// error and not added.
				if(e.Properties.ContainsKey(EmbeddedResourceLoader.GetCachedString(41266)))
					srvr.WebPort = Convert.ToInt32(e.Properties[EmbeddedResourceLoader.GetCachedString(41266)]);
				if(e.Properties.ContainsKey(EmbeddedResourceLoader.GetCachedString(41257)))
					srvr.Version = e.Properties[EmbeddedResourceLoader.GetCachedString(41257)];
				if(e.Properties.ContainsKey(EmbeddedResourceLoader.GetCachedString(41307)))
					srvr.GUID = e.Properties[EmbeddedResourceLoader.GetCachedString(41307)];
                lock (ServerState.Servers)
                {
                    // A server is added only if no entry with the same GUID exists, so a peer that
                    // is resolved again is not duplicated.
                    if (ServerState.Servers.FindServerByGuid(srvr.GUID) == null)
                    {
                        ServerState.Servers.Add(srvr);
                    }
                }
				LogServers();
			}
			catch (Exception exc)
			{
				Common.Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(41310) + exc.ToString());
			}
		}

		public void StopPublishing()
		{
			try
			{
				if (publisher != null)
				{
					// The publisher is disposed before the discovery object it was built on.
					// Setting both to null makes repeated calls do nothing.
					publisher.Dispose();
					publisher = null;
				}

				if (discovery != null)
				{
					discovery.Dispose();
					discovery = null;
				}
			}
			catch (Exception exc)
			{
				Common.Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(41113) + exc.ToString());
			}
			_stopped = true;
		}

		public void LogServers()
		{
			Common.Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(41137));
			foreach (var item in ServerState.Servers)
			{
				Common.Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(41210) + item.ServiceName + EmbeddedResourceLoader.GetCachedString(40962) +
					 item.WCFAddress + EmbeddedResourceLoader.GetCachedString(40966) + item.WebAddress + EmbeddedResourceLoader.GetCachedString(7278));
			}
			Common.Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(41018));
		}

		public bool StartPublishing()
		{
			Common.Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(41046));
			try
			{

				discovery.SubscribeTo(EmbeddedResourceLoader.GetCachedString(41068));
				discovery.Start();
				Dictionary<string, string> dic = new Dictionary<string, string>();
				dic.Add(EmbeddedResourceLoader.GetCachedString(41257), Common.ConfigurationStatic.Version);
				string httpPort = ServerState.Config.GetParameter(Common.ParameterNames.WebVersionServicePort);
				dic.Add(EmbeddedResourceLoader.GetCachedString(41266), httpPort);
				dic.Add(EmbeddedResourceLoader.GetCachedString(41307), ServerState.Config.GetParameter(Common.ParameterNames.ServerGUID));
				publisher = new ServicePublisher(discovery, Common.Utils.CurrentMachineName, (ushort)ServerState.AgentHost.GetAgent<WcfHostAgent>().ListenPort, EmbeddedResourceLoader.GetCachedString(41068), Common.Utils.GetLocalhostIP4Address(), dic);
				
			}
			catch (Exception exc)
			{
				Common.Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(44948) + exc.ToString());
				StopPublishing();
				// Returns true when any step threw, after stopping everything, and false when
				// publishing started.
				return true;
			}
			finally
			{
				Common.Logger.LogVerbose(EmbeddedResourceLoader.GetCachedString(44975));
			}
			return false;
		}

		#region IDisposable Members

		public void Dispose()
		{
			StopPublishing();
		}

		#endregion
	}
}
