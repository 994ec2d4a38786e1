using System;
using System.Runtime.Serialization;

namespace elnoTo.Tagging
{
    /// <summary>DVDID.info: finds a movie by the Windows DVD ID of a disc. Address and key come from TagServices.xml.</summary>
    [DataContract(Name = "TagService")]
    class TagServiceDVDIDInfo : TagService
    {
        public TagServiceDVDIDInfo()
            : base()
        {
            base.ServiceName = "DVDIDInfo";
        }

        public override TrackMetadata SearchDVDID(string dvdId)
        {
            throw new NotImplementedException("issue #10");
        }
    }
}
