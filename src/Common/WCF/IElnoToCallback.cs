namespace elnoTo.WCF
{
    using elnoTo.Agents;
    using elnoTo.Common;
    using System;
    using System.ServiceModel;

    /// <summary>
    /// The events a connected IElnoTo client receives (HomeServerService.Notify*). They are one-way: the server
    /// sends them while it holds its client list and does not wait for the client.
    /// </summary>
    internal interface IElnoToCallback
    {
        [OperationContract(IsOneWay = true)]
        void OnTrackAction(Common.Action action, CachedFile cachedFile, int index, CachedFileStatus status, DeleteReason reason);

        [OperationContract(IsOneWay = true)]
        void OnPlaylistChange(Common.Action action, ulong playlistID, ulong trackID, CachedFile cachedFile);

        [OperationContract(IsOneWay = true)]
        void OnStatusMessage(DateTime time, string message);

        [OperationContract(IsOneWay = true)]
        void OnSyncServersChange();

        [OperationContract(IsOneWay = true)]
        void OnSyncSubscriptionChange(SyncSubscription subscription);

        [OperationContract(IsOneWay = true)]
        void OnConversionChange(Common.Action action, Conversion conversion);

        [OperationContract(IsOneWay = true)]
        void OnStatusChange(Status status);

        [OperationContract(IsOneWay = true)]
        void OnAgentStatusChange(AgentStatus agentStatus);
    }
}
