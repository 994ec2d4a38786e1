using System.Runtime.Serialization;

namespace elnoTo.Common.WCF.Response
{
    /// <summary>
    /// The system builder's (OEM's) details for clients to show, from Provider.xml and Provider.jpg in the install folder
    /// (GetSystemBuilderInfo). IsSet is false when there is no Provider.xml.
    /// </summary>
    [DataContract]
    public class SystemBuilderInfo
    {
        [DataMember]
        public bool IsSet { get; set; }

        [DataMember]
        public string Provider { get; set; }

        [DataMember]
        public string Email { get; set; }

        [DataMember]
        public string Phone { get; set; }

        [DataMember]
        public string Web { get; set; }

        [DataMember]
        public string LogoURL { get; set; }

        [DataMember]
        public byte[] Logo { get; set; }
    }
}
