using System;
using System.ServiceModel;

namespace elnoTo.StreamMyiTunes
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [ServiceContract(ConfigurationName="StreamMyiTunes.elnoToInterfaceSoap")]
    internal interface elnoToInterfaceSoap
    {
        
        [OperationContractAttribute(Action="http://tempuri.org/RefreshToken", ReplyAction="*")]
        RefreshTokenResponse RefreshToken(RefreshTokenRequest request);

        [OperationContractAttribute(Action="http://tempuri.org/ValidateToken", ReplyAction="*")]
        ValidateTokenResponse ValidateToken(ValidateTokenRequest request);
        
        [OperationContractAttribute(Action="http://tempuri.org/UpdateStatus", ReplyAction="*")]
        UpdateStatusResponse UpdateStatus(UpdateStatusRequest request);
        
        [OperationContractAttribute(Action="http://tempuri.org/SetCertificate", ReplyAction="*")]
        SetCertificateResponse SetCertificate(SetCertificateMessage request);
        
        [OperationContractAttribute(Action="http://tempuri.org/Pair", ReplyAction="*")]
        PairResponseMessage Pair(PairMessage request);
        
        [OperationContractAttribute(Action="http://tempuri.org/UnPair", ReplyAction="*")]
        UnPairResponseMessage UnPair(UnPairMessage request);
    }
}
