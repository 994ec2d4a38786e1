using System;
using System.Runtime.Serialization;

namespace elnoTo.Common
{
    /// <summary>A message for the user, kept in the message log (ServerState.Messages) and read by clients.</summary>
    [DataContract]
    public class Message
    {
        public const string ServerErrors = "Server errors";
        public const string LocalInternetServiceStartFailed = "Local internet service failed to start";

        public Message(string title, string text, MessageSeverity severity, MessageType type)
        {
            Title = title;
            Text = text;
            Severity = severity;
            Type = type;
            // The local time at creation. A deserialized message keeps the value it was sent with.
            Timestamp = DateTime.Now;
        }

        /// <summary>A message about a file the user can open (a report): its path.</summary>
        public Message(string title, string text, MessageSeverity severity, MessageType type, string path)
            : this(title, text, severity, type)
        {
            Path = path;
        }

        [DataMember]
        public string Title { get; set; }

        /// <summary>The file the message is about, or null.</summary>
        [DataMember]
        public string Path { get; set; }

        [DataMember]
        public string Text { get; set; }

        [DataMember]
        public MessageSeverity Severity { get; set; }

        [DataMember]
        public MessageType Type { get; set; }

        [DataMember]
        public DateTime Timestamp { get; set; }

        public override string ToString()
        {
            // The form AddMessage logs. Example: "Error General: Title - Text".
            return Severity + " " + Type + ": " + Title + " - " + Text;
        }
    }

    /// <summary>
    /// The data contract serializer sends enum members by name, so renaming a member changes what
    /// clients receive.
    /// </summary>
    public enum MessageSeverity
    {
        Standard,
        Information,
        Warning,
        Error,
        Critical
    }

    public enum MessageType
    {
        General,
        Toast,
        Agent,
        Conversion,
        EventMessage,
        ExportEvent,
        ManualActionRequired,
        iTunes
    }
}
