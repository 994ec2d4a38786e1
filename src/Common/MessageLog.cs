using System.Collections.Generic;
using System.Linq;

namespace elnoTo.Common
{
    /// <summary>The message log (ServerState.Messages): the newest messages for the user, newest last.</summary>
    public class MessageLog
    {
        private const int MaximumMessages = 500;
        private readonly List<Message> messages = new List<Message>();

        public void AddMessage(Message message)
        {
            Logger.LogVerbose("Message: " + message);
            lock (messages)
            {
                messages.Add(message);
                // At most 500 messages are kept; the oldest goes first.
                if (messages.Count > MaximumMessages)
                {
                    messages.RemoveAt(0);
                }
            }
        }

        /// <summary>Replaces the message with the same title, so a repeated event stands once.</summary>
        public void UpdateMessage(Message message)
        {
            lock (messages)
            {
                // The lock is reentrant, so AddMessage can take it again. Removal and addition
                // happen as one step for other threads.
                messages.RemoveAll(m => m.Title == message.Title);
                AddMessage(message);
            }
        }

        /// <summary>The newest <paramref name="count"/> messages, oldest first.</summary>
        public List<Message> GetMessages(int count)
        {
            lock (messages)
            {
                // Example: with 500 messages and count 20, the first 480 are skipped. Zero or a
                // negative count gives an empty list. ToList hands callers a copy made under the
                // lock.
                return messages.Skip(System.Math.Max(0, messages.Count - count)).ToList();
            }
        }
    }
}
