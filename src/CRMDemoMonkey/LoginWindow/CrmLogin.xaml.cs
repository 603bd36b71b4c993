using System;
using System.Windows;
using Microsoft.Xrm.Tooling.Connector;
using Microsoft.Xrm.Tooling.CrmConnectControl;

namespace QuickStartXRMToolingWPFClient.LoginWindow
{
    /// <summary>
    /// Connects to CRM with a connection string; raises ConnectionToCrmCompleted when the client is ready.
    /// </summary>
    public partial class CrmLogin : Window
    {
        public event EventHandler ConnectionToCrmCompleted;

        public CrmLogin()
        {
            InitializeComponent();
        }

        public CrmConnectionManager CrmConnectionMgr { get; private set; }

        private void OnConnect(object sender, RoutedEventArgs e)
        {
            try
            {
                // Every attempt builds a new manager, so handlers of ConnectionToCrmCompleted must
                // read CrmConnectionMgr for the current client.
                CrmConnectionMgr = new CrmConnectionManager { CrmSvc = new CrmServiceClient(ConnectionString.Text) };
            }
            catch (Exception ex) // an empty or malformed connection string throws instead of giving a client that isn't ready
            {
                ErrorMessage.Text = ex.Message;
                return;
            }
            // A client can be built without an exception and still fail to connect; LastCrmError
            // then says why.
            if (CrmConnectionMgr.CrmSvc.IsReady)
            {
                ConnectionToCrmCompleted?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                ErrorMessage.Text = CrmConnectionMgr.CrmSvc.LastCrmError;
            }
        }
    }
}
