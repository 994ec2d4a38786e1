using System;
using elnoTo.Common;

namespace elnoTo
{
    class QueueItem
    {
        public enum QueueItemStatus { Ready, InProcess, Complete }

        public DateTime Timestamp { get { return _requestTime; } set { _requestTime = value; } }
        public string Description { get { return _request; } set { _request = value; } }
        private DateTime _requestTime = DateTime.MinValue;
        private string _request = "";
        private Guid _guid = Guid.NewGuid();
        public Guid Id { get { return _guid;} set{_guid = value;}}

        private QueueType _requestedItem = default(QueueType);
        public QueueType PrimaryType { get { return _requestedItem; } set { _requestedItem = value; } }
        private QueueType _resultItem = default(QueueType);
        public QueueType SecondaryType { get { return _resultItem; } set { _resultItem = value; } }
        private QueueItemStatus _status = QueueItemStatus.Ready;
        public QueueItemStatus Status { get { return _status; } set { _status = value; } }
        
    }
}
