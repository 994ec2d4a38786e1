// Stand-in for the licence server's service contract, as the service reference "LicenseActivation" generated it
// (namespace elnoTo.Weldelin.LicenseActivation): the SOAP operations ActivationClient uses, and the result they
// carry. The licence server itself is an outside server; its stand-in (stubs/LicenseServer) always refuses.
using System;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace elnoTo.Weldelin.LicenseActivation
{
    /// <summary>The licence server's answer to an activation request.</summary>
    [DataContract(Name = "ActivationResult", Namespace = "http://tempuri.org/")]
    public class ActivationResult
    {
        /// <summary>True when the server granted the activation; ActivationData then holds the activation file.</summary>
        [DataMember(Order = 0)]
        public bool Granted { get; set; }

        /// <summary>The activation file (the XML a LicenseRecord reads) when granted, else empty.</summary>
        [DataMember(Order = 1)]
        public string ActivationData { get; set; }

        /// <summary>Why the server refused, for the log.</summary>
        [DataMember(Order = 2)]
        public string Message { get; set; }
    }

    [ServiceContract(Namespace = "http://tempuri.org/", ConfigurationName = "LicenseActivation.LicenseActivationSoap")]
    public interface LicenseActivationSoap
    {
        /// <summary>Asks for an activation of the licence code on this machine.</summary>
        [OperationContract(Action = "http://tempuri.org/Activate", ReplyAction = "*")]
        ActivationResult Activate(string licenseCode, string machineName, string machineMAC);

        /// <summary>Renews the activation of the licence code on this machine.</summary>
        [OperationContract(Action = "http://tempuri.org/Refresh", ReplyAction = "*")]
        ActivationResult Refresh(string licenseCode, string machineName, string machineMAC);

        /// <summary>Gives the activation of this machine back.</summary>
        [OperationContract(Action = "http://tempuri.org/Deactivate", ReplyAction = "*")]
        ActivationResult Deactivate(string licenseCode, string machineName, string machineMAC);

        /// <summary>Turns the automatic renewal of this machine's activation on or off.</summary>
        [OperationContract(Action = "http://tempuri.org/SetAutoRenew", ReplyAction = "*")]
        ActivationResult SetAutoRenew(string licenseCode, string machineName, string machineMAC, bool autoRenew);

        /// <summary>The server's clock (UTC).</summary>
        [OperationContract(Action = "http://tempuri.org/GetServerTime", ReplyAction = "*")]
        DateTime GetServerTime();
    }
}
