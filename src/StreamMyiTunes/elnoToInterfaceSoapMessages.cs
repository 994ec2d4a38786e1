using System;
using System.ServiceModel;

namespace elnoTo.StreamMyiTunes
{
    // The message contracts of the StreamMyiTunes web service (elnoToInterfaceSoap), as svcutil generates them for a
    // document/literal service whose operations are not wrapped: each request and response carries one body element.
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    internal class RefreshTokenRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="RefreshToken", Namespace="http://tempuri.org/", Order=0)]
        public RefreshTokenRequestBody Body;
        
        public RefreshTokenRequest() {
        }
        
        public RefreshTokenRequest(RefreshTokenRequestBody Body) {
            this.Body = Body;
        }
    }
    
    /// <remarks/>
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://tempuri.org/")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    internal class RefreshTokenRequestBody {
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public string guid;
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=1)]
        public string token;
        
        public RefreshTokenRequestBody() {
        }
        
        public RefreshTokenRequestBody(string guid, string token) {
            this.guid = guid;
            this.token = token;
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    internal class RefreshTokenResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="RefreshTokenResponse", Namespace="http://tempuri.org/", Order=0)]
        public RefreshTokenResponseBody Body;
        
        public RefreshTokenResponse() {
        }
        
        public RefreshTokenResponse(RefreshTokenResponseBody Body) {
            this.Body = Body;
        }
    }
    
    /// <remarks/>
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://tempuri.org/")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    internal class RefreshTokenResponseBody {
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public string RefreshTokenResult;
        
        public RefreshTokenResponseBody() {
        }
        
        public RefreshTokenResponseBody(string RefreshTokenResult) {
            this.RefreshTokenResult = RefreshTokenResult;
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    internal class ValidateTokenRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="ValidateToken", Namespace="http://tempuri.org/", Order=0)]
        public ValidateTokenRequestBody Body;
        
        public ValidateTokenRequest() {
        }
        
        public ValidateTokenRequest(ValidateTokenRequestBody Body) {
            this.Body = Body;
        }
    }
    
    /// <remarks/>
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://tempuri.org/")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    internal class ValidateTokenRequestBody {
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public string guid;
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=1)]
        public string token;
        
        public ValidateTokenRequestBody() {
        }
        
        public ValidateTokenRequestBody(string guid, string token) {
            this.guid = guid;
            this.token = token;
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    internal class ValidateTokenResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="ValidateTokenResponse", Namespace="http://tempuri.org/", Order=0)]
        public ValidateTokenResponseBody Body;
        
        public ValidateTokenResponse() {
        }
        
        public ValidateTokenResponse(ValidateTokenResponseBody Body) {
            this.Body = Body;
        }
    }
    
    /// <remarks/>
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://tempuri.org/")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    internal class ValidateTokenResponseBody {
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute(Order=0)]
        public Permission ValidateTokenResult;
        
        public ValidateTokenResponseBody() {
        }
        
        public ValidateTokenResponseBody(Permission ValidateTokenResult) {
            this.ValidateTokenResult = ValidateTokenResult;
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    internal class UpdateStatusRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="UpdateStatus", Namespace="http://tempuri.org/", Order=0)]
        public UpdateStatusRequestBody Body;
        
        public UpdateStatusRequest() {
        }
        
        public UpdateStatusRequest(UpdateStatusRequestBody Body) {
            this.Body = Body;
        }
    }
    
    /// <remarks/>
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://tempuri.org/")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    internal class UpdateStatusRequestBody {
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public string guid;
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=1)]
        public string name;
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=2)]
        public string pairingKey;
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=3)]
        public string serial;
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute(Order=4)]
        public Status status;
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=5)]
        public string publicIP;
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute(Order=6)]
        public int publicPort;
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=7)]
        public string privateIP;
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute(Order=8)]
        public int privatePort;
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=9)]
        public string protocol;
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=10)]
        public string version;
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute(Order=11)]
        public bool connectionTest;
        
        public UpdateStatusRequestBody() {
        }
        
        public UpdateStatusRequestBody(string guid, string name, string pairingKey, string serial, Status status, string publicIP, int publicPort, string privateIP, int privatePort, string protocol, string version, bool connectionTest) {
            this.guid = guid;
            this.name = name;
            this.pairingKey = pairingKey;
            this.serial = serial;
            this.status = status;
            this.publicIP = publicIP;
            this.publicPort = publicPort;
            this.privateIP = privateIP;
            this.privatePort = privatePort;
            this.protocol = protocol;
            this.version = version;
            this.connectionTest = connectionTest;
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    internal class UpdateStatusResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="UpdateStatusResponse", Namespace="http://tempuri.org/", Order=0)]
        public UpdateStatusResponseBody Body;
        
        public UpdateStatusResponse() {
        }
        
        public UpdateStatusResponse(UpdateStatusResponseBody Body) {
            this.Body = Body;
        }
    }
    
    /// <remarks/>
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://tempuri.org/")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    internal class UpdateStatusResponseBody {
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute(Order=0)]
        public FailureCode UpdateStatusResult;
        
        public UpdateStatusResponseBody() {
        }
        
        public UpdateStatusResponseBody(FailureCode UpdateStatusResult) {
            this.UpdateStatusResult = UpdateStatusResult;
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    internal class SetCertificateMessage {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="SetCertificate", Namespace="http://tempuri.org/", Order=0)]
        public SetCertificateRequestBody Body;
        
        public SetCertificateMessage() {
        }
        
        public SetCertificateMessage(SetCertificateRequestBody Body) {
            this.Body = Body;
        }
    }
    
    /// <remarks/>
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://tempuri.org/")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    internal class SetCertificateRequestBody {
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public string guid;
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=1)]
        public string pairingKey;
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=2)]
        public string certificate;
        
        public SetCertificateRequestBody() {
        }
        
        public SetCertificateRequestBody(string guid, string pairingKey, string certificate) {
            this.guid = guid;
            this.pairingKey = pairingKey;
            this.certificate = certificate;
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    internal class SetCertificateResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="SetCertificateResponse", Namespace="http://tempuri.org/", Order=0)]
        public SetCertificateResponseBody Body;
        
        public SetCertificateResponse() {
        }
        
        public SetCertificateResponse(SetCertificateResponseBody Body) {
            this.Body = Body;
        }
    }
    
    /// <remarks/>
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://tempuri.org/")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    internal class SetCertificateResponseBody {
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute(Order=0)]
        public FailureCode SetCertificateResult;
        
        public SetCertificateResponseBody() {
        }
        
        public SetCertificateResponseBody(FailureCode SetCertificateResult) {
            this.SetCertificateResult = SetCertificateResult;
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    internal class PairMessage {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="Pair", Namespace="http://tempuri.org/", Order=0)]
        public PairRequestBody Body;
        
        public PairMessage() {
        }
        
        public PairMessage(PairRequestBody Body) {
            this.Body = Body;
        }
    }
    
    /// <remarks/>
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://tempuri.org/")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    internal class PairRequestBody {
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public string guid;
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=1)]
        public string requestedDomainName;
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=2)]
        public string username;
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=3)]
        public string password;
        
        public PairRequestBody() {
        }
        
        public PairRequestBody(string guid, string requestedDomainName, string username, string password) {
            this.guid = guid;
            this.requestedDomainName = requestedDomainName;
            this.username = username;
            this.password = password;
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    internal class PairResponseMessage {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="PairResponse", Namespace="http://tempuri.org/", Order=0)]
        public PairResponseBody Body;
        
        public PairResponseMessage() {
        }
        
        public PairResponseMessage(PairResponseBody Body) {
            this.Body = Body;
        }
    }
    
    /// <remarks/>
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://tempuri.org/")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    internal class PairResponseBody {
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public PairingResponse PairResult;
        
        public PairResponseBody() {
        }
        
        public PairResponseBody(PairingResponse PairResult) {
            this.PairResult = PairResult;
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    internal class UnPairMessage {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="UnPair", Namespace="http://tempuri.org/", Order=0)]
        public UnPairRequestBody Body;
        
        public UnPairMessage() {
        }
        
        public UnPairMessage(UnPairRequestBody Body) {
            this.Body = Body;
        }
    }
}
