/*
 * A mutable record for a work item that moves between queues. It holds a fresh Guid, a status that
 * starts at Ready, and the current and next queue, both defaulting to QueueType's default value.
 * Timestamp starts at DateTime.MinValue and Description starts empty.
 */
using System;
using elnoTo.Common;

namespace elnoTo
{
    class QueueItem
    {
        public enum QueueItemStatus { Ready, InProcess, Complete }

        public DateTime Timestamp { get { return _timestamp; } set { _timestamp = value; } }
        public string Description { get { return _description; } set { _description = value; } }
        private DateTime _timestamp = DateTime.MinValue;
        private string _description = "";
        private Guid _guid = Guid.NewGuid();
        /// <summary>
        /// Each new instance gets its own Guid. The setter lets a caller replace it.
        /// </summary>
        public Guid Id { get { return _guid;} set{_guid = value;}}

        private QueueType _nextQueue = default(QueueType);
        public QueueType NextQueue { get { return _nextQueue; } set { _nextQueue = value; } }
        private QueueType _queue = default(QueueType);
        public QueueType Queue { get { return _queue; } set { _queue = value; } }
        private QueueItemStatus _status = QueueItemStatus.Ready;
        public QueueItemStatus Status { get { return _status; } set { _status = value; } }
        
    }
}
