namespace elnoTo.WCF
{
    /// <summary>
    /// A connected client as HomeServerService keeps it (ConnectEx): who connected, from which client program, in which
    /// WCF session, and whether it wants the events.
    /// </summary>
    internal class WCFClientInfo
    {
        public WCFClientInfo(string username, string client, string sessionID, bool receivesEvents, string clientType)
        {
            this.Username = username;
            this.Client = client;
            this.SessionID = sessionID;
            this.ReceivesEvents = receivesEvents;
            this.ClientType = clientType;
        }

        public string Username { get; private set; }

        public string Client { get; private set; }

        public string SessionID { get; private set; }

        public bool ReceivesEvents { get; private set; }

        public string ClientType { get; private set; }

        public override string ToString()
        {
            return "User=" + Username + ", Client=" + Client + ", Type=" + ClientType + ", Session=" + SessionID + ", Events=" + ReceivesEvents;
        }
    }
}
