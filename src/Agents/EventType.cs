namespace elnoTo.Agents
{
    /// <summary>Events AgentManager.RaiseAgentEvent passes to the running agents (AgentBase.OnEvent).</summary>
    public enum EventType
    {
        /// <summary>settings.xml was changed outside the program and has been read again (data: the file).</summary>
        SettingsChanged
    }
}
