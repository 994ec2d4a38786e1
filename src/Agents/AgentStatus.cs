using System;
using System.Runtime.Serialization;

namespace elnoTo.Agents
{
    /// <summary>
    /// The state and progress of one agent, as the agent keeps it (AgentBase.Status) and as clients receive it
    /// (HomeServerService.AgentStatuses, IElnoToCallback.OnAgentStatusChange).
    /// </summary>
    [DataContract]
    public class AgentStatus
    {
        public enum AgentStates
        {
            /// <summary>Created (and initialised), or reset by Restart: ready to be started.</summary>
            Loaded,
            /// <summary>Start has begun: StartProc is running.</summary>
            Started,
            Running,
            /// <summary>Started, but not active (IsActive false) or paused.</summary>
            Idle,
            Limited,
            /// <summary>StartProc failed, or the agent's loop ended on an error.</summary>
            Stopped,
            Disabled
        }

        public enum ProgressTypes
        {
            None,
            Indefinate,
            Incremental,
            ItemCount,
            Percent
        }

        [DataMember] public string AgentName { get; set; }
        [DataMember] public string DisplayName { get; set; }
        [DataMember] public string Description { get; set; }
        [DataMember] public AgentStates State { get; set; }
        [DataMember] public ProgressTypes ProgressType { get; set; }
        [DataMember] public int DisplayOrder { get; set; }
        [DataMember] public int Maximum { get; set; }
        [DataMember] public int Progress { get; set; }
        [DataMember] public string Data { get; set; }
        [DataMember] public ulong EventID { get; set; }

        public AgentStatus()
        {
            AgentName = "";
            DisplayName = "";
            Description = "";
            Data = "";
            State = AgentStates.Loaded;
            ProgressType = ProgressTypes.None;
        }

        public override string ToString()
        {
            string text = State.ToString();
            if (Maximum > 0)
            {
                text += " " + Progress + "/" + Maximum;
            }
            if (!String.IsNullOrEmpty(Data))
            {
                text += " (" + Data + ")";
            }
            return text;
        }
    }
}
