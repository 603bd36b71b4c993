// Stand-in for Microsoft's CrmConnectionManager (CrmConnectControl, the CRM sign-in control no registry serves):
// it only holds the CrmServiceClient that the program's CrmLogin window connects.
using Microsoft.Xrm.Tooling.Connector;

namespace Microsoft.Xrm.Tooling.CrmConnectControl
{
    public class CrmConnectionManager
    {
        public CrmServiceClient CrmSvc { get; set; }
    }
}
