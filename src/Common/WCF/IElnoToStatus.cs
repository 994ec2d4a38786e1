namespace elnoTo.WCF
{
    using elnoTo.Common;
    using System.ServiceModel;

    /// <summary>
    /// The local status endpoint of a running instance (ServerState.StartWcfHost, on the pipe
    /// ConfigurationStatic.MyVeryOwnWCFPipeName): another instance on the machine asks it whether the server runs.
    /// </summary>
    [ServiceContract]
    internal interface IElnoToStatus
    {
        [OperationContract]
        Status Status();
    }
}
