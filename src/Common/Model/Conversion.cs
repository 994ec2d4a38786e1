/*
 * Describes one conversion job as a data contract. The enums give its status, source kind, engine
 * and flags, and the properties hold its paths, times and progress. The constructor gives each new
 * job a fresh GUID string and sets its text fields to empty strings, so they are not null until a
 * caller sets them.
 */
using System;
using System.Runtime.Serialization;

namespace elnoTo.Common
{
    /// <summary>A media conversion job (a file or a DVD title through HandBrakeCLI), kept in the Conversions table.</summary>
    [DataContract]
    public class Conversion
    {
        public enum Statuses
        {
            Queued = 0,
            Started = 1,
            InProgress = 2,
            Postprocessing = 3,
            Completed = 4,
            /// <summary>
            /// Complete equals Completed (4) and Incomplete equals Started (1). Once stored, each
            /// pair cannot be told apart, and no status has the value 5.
            /// </summary>
            Complete = Completed,
            Incomplete = Started,
            Failed = 6,
            Softfail = 7,
            Retry = 8,
            AddedToItunesMediaComplete = 9,
            Requested_RequirePreprocessing = 10,
            Remotequeued = 11
        }

        public enum Sources
        {
            File = 0,
            Core = 1,
            DVDRipper_Disk = 2
        }

        public enum Engines
        {
            HandBrake = 0
        }

        /// <summary>
        /// The values combine with |, so Eject | ScanTimeTitleRange is 3.
        /// </summary>
        [Flags]
        public enum ConversionFlags
        {
            None = 0,
            Eject = 1,
            ScanTimeTitleRange = 2
        }

        public Conversion()
        {
            Guid = System.Guid.NewGuid().ToString();
            Source = "";
            Destination = "";
            Profile = "";
            DVDID = "";
            Comment = "";
        }

        [DataMember] public string Guid { get; set; }
        [DataMember] public string Source { get; set; }
        [DataMember] public string Destination { get; set; }
        [DataMember] public int Title { get; set; }
        [DataMember] public Engines Engine { get; set; }
        [DataMember] public DateTime StartTime { get; set; }
        [DataMember] public DateTime EndTime { get; set; }
        [DataMember] public int Progress { get; set; }
        [DataMember] public Statuses Status { get; set; }
        [DataMember] public Sources SourceType { get; set; }
        [DataMember] public string Comment { get; set; }
        [DataMember] public ulong TargetPersistentID { get; set; }
        [DataMember] public string DVDID { get; set; }
        [DataMember] public ConversionFlags Flags { get; set; }
        [DataMember] public string Profile { get; set; }
    }
}
