// Replacement for Microsoft.Xrm.Sdk.Deployment's fault types (served by no registry): the members that
// Microsoft.Xrm.Tooling.Connector reads when it logs a FaultException<DeploymentServiceFault>.
using System;
using System.Runtime.Serialization;

namespace Microsoft.Xrm.Sdk.Deployment
{
    [DataContract]
    public class DeploymentServiceFault
    {
        [DataMember]
        public int ErrorCode { get; set; }

        [DataMember]
        public string Message { get; set; }

        [DataMember]
        public DateTime Timestamp { get; set; }

        [DataMember]
        public DeploymentServiceFault InnerFault { get; set; }

        [DataMember]
        public ErrorDetailCollection ErrorDetails { get; set; }
    }

    [CollectionDataContract]
    public class ErrorDetailCollection : DataCollection<string, object>
    {
    }
}
