using System;

namespace elnoTo.StreamMyiTunes
{
    // The data types of the StreamMyiTunes web service (elnoToInterfaceSoap), as svcutil generates them.

    /// <summary>The answer to UpdateStatus and SetCertificate.</summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="FailureCode", Namespace="http://tempuri.org/")]
    internal enum FailureCode : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Success = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        WrongPairingKey = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        WrongGUID = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Unknown = 3,
    }
    
    /// <summary>The server's state as UpdateStatus reports it.</summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="Status", Namespace="http://tempuri.org/")]
    internal enum Status : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Running = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ShuttingDown = 1,
    }
    
    /// <summary>What a user token allows (ValidateToken).</summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="Permission", Namespace="http://tempuri.org/")]
    internal enum Permission : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        None = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Read = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Full = 2,
    }
    
    /// <summary>The answer to Pair and UnPair.</summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="PairingFailureCode", Namespace="http://tempuri.org/")]
    internal enum PairingFailureCode : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Success = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        WrongCredentials = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DomainNameTaken = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        WrongPairingKey = 3,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Unknown = 4,
    }
    
    /// <summary>The answer to Pair: the id and pairing key the server then reports with (StreamMyiTunes_Id, StreamMyiTunes_PairingKey).</summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="PairingResponse", Namespace="http://tempuri.org/")]
    internal partial class PairingResponse : object {
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public PairingFailureCode Result { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Id { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string PairingKey { get; set; }
    }
}
