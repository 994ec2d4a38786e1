namespace elnoTo.WCF
{
    using System.ServiceModel;

    /// <summary>
    /// The whole service with a session and events, for the desktop client, a foreground instance and sync peers:
    /// the net.tcp endpoint (net.tcp://host:NetTcpServicePort/elnoToSecure) and the named pipe
    /// (net.pipe://localhost/DoinkCats). Connect registers the session's callback (IElnoToCallback) for the Notify*
    /// events; the playlist interests and the foreground hand-over belong to the session.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IElnoToCallback))]
    internal interface IElnoTo : IElnoToCommands
    {
        [OperationContract]
        string Connect(string strUser, string strClient);

        [OperationContract]
        void Disconnect();

        [OperationContract]
        void RegisterPlaylistInterest(ulong playlistID);

        [OperationContract]
        void UnRegisterPlaylistInterests();

        [OperationContract]
        void ForegroundTakeoverAgents(int wcfPort);

        [OperationContract]
        void ForegroundGivebackAgents();
    }
}
