/*
 * Runs an agent that, on start, connects to the WCF service with the foreground token and passes
 * it the local WcfHostAgent's listen port through ForegroundTakeoverAgents. On stop, it calls
 * ForegroundGivebackAgents over the same connector and then closes it. The connector field is set
 * in StartProc and reused in StopProc, so stopping contacts the service only when StartProc got as
 * far as creating a connector.
 */
using System;
using System.Threading;
using System.Windows.Forms;

using elnoTo.Common;
using elnoTo.WCF;

namespace elnoTo.Agents
{
    class ForegroundAgent : AgentBase
    {

        /// <summary>
        /// StartProc sets this even when Connect then fails, and the StopProc retries replace it;
        /// it stays null if StartProc never ran.
        /// </summary>
        WCFConnector connector = null;
        #region AgentBase implementation

        protected override void StopProc(bool WaitForStop)
        {
            Logger.LogVerbose("Foreground agent is going to stop");

            if (connector != null)
            {
                // Up to three attempts. Each failure waits two seconds, discards the connector and
                // reconnects with the same arguments StartProc uses, so the next attempt runs on a
                // fresh connection.
                for (int retryCount = 3; retryCount > 0; retryCount--)
                {
                    try
                    {
                        connector.wcfClient.ForegroundGivebackAgents();
                        break;
                    }
                    catch (Exception e)
                    {
                        System.Threading.Thread.Sleep(2000);
                        Logger.LogVerbose("Foreground agent exception while stopping and giving back agents: " +
                            e.Message +
                            ", trying to re-connect to server");
                       
                        connector.Close();
                        connector = new WCFConnector();

                        connector.Connect(ConfigurationStatic.WCFClientConnectionTimeout, "", ConfigurationStatic.elnoToForegroundToken, Utils.CurrentMachineName, false, false, "foreground");
                    }
                }

                // Reached after a successful giveback or after the third failure, and closes
                // whichever connector is current.
                connector.Close();
            }
        }

        public ForegroundAgent()
        {

        }


        protected override void InitProc()
        {
            Name = "Foreground Agent";
            Description = "A simple agent which the client side of the elnoTo connects to in order to provide some processing agreements";

            Stage = StartupStage.Immediate;
            Categories = AgentKind.Foreground;
        }

        protected override bool StartProc()
        {
            Logger.LogVerbose("Foreground agent starting");
            try
            {
                connector = new WCFConnector();

                if (connector.Connect(ConfigurationStatic.WCFClientConnectionTimeout, "", ConfigurationStatic.elnoToForegroundToken, Utils.CurrentMachineName, false, false, "foreground"))
                {

                    // The port is read from the WcfHostAgent registered with the same agent host.
                    int wcfPort = ServerState.AgentHost.GetAgent<WcfHostAgent>().ListenPort;

                    this.connector.wcfClient.ForegroundTakeoverAgents(wcfPort);

                    return true;
                }
                return false;
                    
            }
            catch (Exception)
            {
                 Logger.LogVerbose("Couldn't connect to WCF service, cannot take control over agents");
                 return false;
            }
          }
        #endregion
    }

}
