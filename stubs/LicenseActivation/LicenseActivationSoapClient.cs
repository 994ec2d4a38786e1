// Stand-in for the generated SOAP client of the licence server (service reference "LicenseActivation"):
// a plain WCF ClientBase over the contract in LicenseActivationSoap.cs, talking to whatever address it is given.
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace elnoTo.Weldelin.LicenseActivation
{
    public partial class LicenseActivationSoapClient : ClientBase<LicenseActivationSoap>, LicenseActivationSoap
    {
        public LicenseActivationSoapClient(Binding binding, EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }

        public LicenseActivationSoapClient(Binding binding, string remoteAddress)
            : base(binding, new EndpointAddress(remoteAddress))
        {
        }

        public ActivationResult Activate(string licenseCode, string machineName, string machineMAC)
        {
            return base.Channel.Activate(licenseCode, machineName, machineMAC);
        }

        public ActivationResult Refresh(string licenseCode, string machineName, string machineMAC)
        {
            return base.Channel.Refresh(licenseCode, machineName, machineMAC);
        }

        public ActivationResult Deactivate(string licenseCode, string machineName, string machineMAC)
        {
            return base.Channel.Deactivate(licenseCode, machineName, machineMAC);
        }

        public ActivationResult SetAutoRenew(string licenseCode, string machineName, string machineMAC, bool autoRenew)
        {
            return base.Channel.SetAutoRenew(licenseCode, machineName, machineMAC, autoRenew);
        }

        public DateTime GetServerTime()
        {
            return base.Channel.GetServerTime();
        }
    }
}
