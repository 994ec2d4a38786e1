/*
 * Serves the local status query from one shared instance whose calls may run concurrently; each
 * call refreshes the server status first and then returns it.
 */
namespace elnoTo.WCF
{
    using elnoTo.Common;
    using System.ServiceModel;

    /// <summary>Answers IElnoToStatus with the server's current status.</summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    internal class StatusService : IElnoToStatus
    {
        public Status Status()
        {
            ServerState.UpdateStatus();
            return ServerState.ServerStatus;
        }
    }
}
