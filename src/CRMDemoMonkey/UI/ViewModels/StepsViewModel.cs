/*
 * A start-up wizard screen: the user signs in to, or registers with, the app's account service
 * through dataModelRepository. Then a CRM login dialog opens, the resulting connection goes to
 * crmRepository, and CRM metadata loads before Finish or Exit closes the screen with a result.
 * Progress text is copied from the shared UILogger whenever it raises its change event. Panel
 * visibility comes from the IsAuthenticated, CrmConnected and DoRegistration flags, so each flag's
 * setter also raises change notifications for every property derived from it. A JSON round-trip
 * deep-copy extension sits alongside.
 */
#region Imports

using Caliburn.Micro;

using Model;

using QuickStartXRMToolingWPFClient.LoginWindow;

using Services.Classes;
using Services.Interfaces;

using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

using UI.Abstract;

#endregion Imports

#pragma warning disable CS4014

namespace UI.ViewModels
{
    /// <summary>
    /// Exported to MEF under IStartSteps, so consumers resolve it by that interface rather than by
    /// the concrete type.
    /// </summary>
    [Export(typeof(IStartSteps))]
    public class StepsViewModel : Screen, IStartSteps, IPartImportsSatisfiedNotification
    {
        #region Private Fields

        private IDataModelRepository dataModelRepository;
        private IAIRepository aiRepository;
        private IUILogger UILogger;
        /// <summary>
        /// Replaced by a new dialog on every CrmLogin call; the field keeps only the latest one.
        /// </summary>
        private CrmLogin crmLoginWindow;
        private ICrmRepository crmRepository;
        private string progressMessage;
        private string progressMessageDetail;
        private bool isInProgress;
        private string userName;
        private string password;
        /// <summary>
        /// Confirmation entry, compared with password only while DoRegistration is true.
        /// </summary>
        private string password2;
        private bool isPassword2Focused;
        private bool isAuthenticated;
        /// <summary>
        /// NotCrmConnected reads this backing field directly rather than the property.
        /// </summary>
        private bool crmConnected;
        private bool doRegistration;
        private string crmOrg;
        private string crmFriednlyName;
        private string crmAPI;
        private bool loginIsDefault;
        private bool finishIsDefault;
        private bool crmLoginIsEnabled;
        private string registerErrorMessage;

        #endregion Private Fields

        #region Public Constructors

        /// <summary>
        /// MEF supplies every argument; the constructor also hooks this instance to the aggregator
        /// and to the logger's progress event.
        /// </summary>
        [ImportingConstructor]
        public StepsViewModel(CompositionContainer compositionContainer, IEventAggregator eventAggregator, IDataModelRepository dataModelRepository, ICrmRepository crmRepository, IAIRepository aiRepository, IUILogger uiLogger)
        {
            CompositionContainer = compositionContainer;

            EventAggregator = eventAggregator;
            eventAggregator.Subscribe(this);

            this.dataModelRepository = dataModelRepository;
            this.crmRepository = crmRepository;
            this.aiRepository = aiRepository;
            this.UILogger = uiLogger;

            // From here on, any progress text written to the logger, by this class or by the
            // repositories sharing it, is mirrored into ProgressMessage and ProgressMessageDetail.
            UILogger.OnProgressMessageChange += UILogger_OnProgressMessageChange;

            this.DisplayName = "Start using Demo Monkey";

            // The login action starts as the default; ExecuteLogin moves the default to Finish
            // after a successful sign-in.
            this.LoginIsDefault = true;
        }

        #endregion Public Constructors

        #region Private Properties

        private IEventAggregator EventAggregator { get; set; }
        private CompositionContainer CompositionContainer { get; set; }

        #endregion Private Properties

        #region Private Methods

        /// <summary>
        /// Both values are read from the injected logger field rather than from the sender
        /// argument.
        /// </summary>
        private void UILogger_OnProgressMessageChange(UILogger m, EventArgs e)
        {
            this.ProgressMessage = UILogger.ProgressMessage;
            this.ProgressMessageDetail = UILogger.ProgressMessageDetail;
        }

        #endregion Private Methods

        #region Public Properties

        public string ProgressMessage
        {
            set
            {
                this.progressMessage = value;
                this.NotifyOfPropertyChange(() => this.ProgressMessage);
            }
            get { return this.progressMessage; }
        }

        public string ProgressMessageDetail
        {
            set
            {
                this.progressMessageDetail = value;
                this.NotifyOfPropertyChange(() => this.ProgressMessageDetail);
            }
            get { return this.progressMessageDetail; }
        }

        public bool IsInProgress
        {
            set
            {
                this.isInProgress = value;
                this.NotifyOfPropertyChange(() => this.IsInProgress);
            }
            get { return this.isInProgress; }
        }

        public string UserName
        {
            set
            {
                this.userName = value;
                this.NotifyOfPropertyChange(() => this.UserName);
            }
            get { return this.userName; }
        }

        /// <summary>
        /// Also notifies NotCrmConnected, because in registration mode that value depends on the
        /// password's length and on it matching Password2.
        /// </summary>
        public string Password
        {
            set
            {
                this.password = value;
                this.NotifyOfPropertyChange(() => this.Password);
                this.NotifyOfPropertyChange(() => this.NotCrmConnected);
            }
            get { return this.password; }
        }

        public string Password2
        {
            set
            {
                this.password2 = value;
                this.NotifyOfPropertyChange(() => this.Password2);
                this.NotifyOfPropertyChange(() => this.NotCrmConnected);
            }
            get { return this.password2; }
        }

        public bool IsPassword2Focused
        {
            set
            {
                this.isPassword2Focused = value;
                this.NotifyOfPropertyChange(() => this.IsPassword2Focused);
            }
            get { return this.isPassword2Focused; }
        }

        /// <summary>
        /// The setter refreshes three derived visibilities. Before sign-in the login panel shows
        /// and the CRM login and demo data panels are collapsed; afterwards this is reversed.
        /// </summary>
        public bool IsAuthenticated
        {
            set
            {
                this.isAuthenticated = value;
                this.NotifyOfPropertyChange(() => this.IsAuthenticated);

                this.NotifyOfPropertyChange(() => this.DemoDataVisibility);

                this.NotifyOfPropertyChange(() => this.LoginVisibility);

                this.NotifyOfPropertyChange(() => this.CrmLoginVisibility);
            }
            get { return this.isAuthenticated; }
        }

        /// <summary>
        /// Notifies NotCrmConnected as well, since outside registration mode that value is just the
        /// negation of this flag.
        /// </summary>
        public bool CrmConnected
        {
            set
            {
                this.crmConnected = value;
                this.NotifyOfPropertyChange(() => this.CrmConnected);
                this.NotifyOfPropertyChange(() => this.NotCrmConnected);

                this.NotifyOfPropertyChange(() => this.CrmConnectedVisibility);
                this.NotifyOfPropertyChange(() => this.NotCrmConnectedVisibility);
            }
            get { return this.crmConnected; }
        }

        /// <summary>
        /// Switching modes changes what NotCrmConnected means and which login/registration panels
        /// show, so all of those are notified.
        /// </summary>
        public bool DoRegistration
        {
            set
            {
                this.doRegistration = value;
                this.NotifyOfPropertyChange(() => this.DoRegistration);

                this.NotifyOfPropertyChange(() => this.DoRegistrationVisibility);
                this.NotifyOfPropertyChange(() => this.NotDoRegistrationVisibility);

                this.NotifyOfPropertyChange(() => this.NotCrmConnected);

                this.NotifyOfPropertyChange(() => this.LoginVisibility);
            }
            get { return this.doRegistration; }
        }

        public Visibility DoRegistrationVisibility
        {
            get
            {
                return (DoRegistration == true ? Visibility.Visible : Visibility.Collapsed);
            }
        }

        public Visibility NotDoRegistrationVisibility
        {
            get
            {
                return (DoRegistration == true ? Visibility.Collapsed : Visibility.Visible);
            }
        }

        public string CRMOrg
        {
            set
            {
                this.crmOrg = value;
                this.NotifyOfPropertyChange(() => this.CRMOrg);
            }
            get { return this.crmOrg; }
        }

        public string CRMFriednlyName
        {
            set
            {
                this.crmFriednlyName = value;
                this.NotifyOfPropertyChange(() => this.CRMFriednlyName);
            }
            get { return this.crmFriednlyName; }
        }

        public string CRMAPI
        {
            set
            {
                this.crmAPI = value;
                this.NotifyOfPropertyChange(() => this.CRMAPI);
            }
            get { return this.crmAPI; }
        }

        /// <summary>
        /// Outside registration mode this is simply !crmConnected. In registration mode it is a
        /// form check instead: it is true only when Password equals Password2 and is at least six
        /// characters long. Examples: "abc123" twice gives true; "abc12" twice gives false (length
        /// 5); both null pass the equality test but fail the null check, giving false.
        /// </summary>
        public bool NotCrmConnected
        {
            get
            {
                if (DoRegistration)
                {
                    if(Password != Password2)
                    {
                        return false;
                    }

                    if(Password == null || Password.Length < 6)
                    {
                        return false;
                    }
                    return true;
                }

                return !crmConnected;
            }
        }
        public Visibility CrmLoginVisibility
        {
            get
            {
                if (IsAuthenticated == false)
                {
                    return Visibility.Collapsed;
                }
                else
                {
                    return Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// CrmConnectedVisibility and NotCrmConnectedVisibility are exact opposites of each other.
        /// </summary>
        public Visibility CrmConnectedVisibility
        {   
            get { return (CrmConnected == false ? Visibility.Collapsed : Visibility.Visible); }
        }

        public Visibility NotCrmConnectedVisibility
        {
            get { return (CrmConnected == false ? Visibility.Visible : Visibility.Collapsed); }
        }

        public Visibility LoginVisibility
        {
            get
            {
                if (IsAuthenticated == false)
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }
        }

        public Visibility DemoDataVisibility
        {
            get
            {
                if (IsAuthenticated == false)
                {
                    return Visibility.Collapsed;
                }
                else
                {
                    return Visibility.Visible;
                }
            }
        }
        
        public bool LoginIsDefault
        {
            set
            {
                this.loginIsDefault = value;
                this.NotifyOfPropertyChange(() => this.LoginIsDefault);
            }
            get { return this.loginIsDefault; }
        }


        public bool FinishIsDefault
        {
            set
            {
                this.finishIsDefault = value;
                this.NotifyOfPropertyChange(() => this.FinishIsDefault);
            }
            get { return this.finishIsDefault; }
        }

        public bool CrmLoginIsEnabled
        {
            set
            {
                this.crmLoginIsEnabled = value;
                this.NotifyOfPropertyChange(() => this.CrmLoginIsEnabled);
            }
            get { return this.crmLoginIsEnabled; }
        }

        /// <summary>
        /// ShowDialog blocks until the dialog closes, either by the user or by the completion
        /// handler. Afterwards the connection is used only if the manager, its service and the
        /// service's ready flag all check out; otherwise CrmConnected is reset to false. On success
        /// the org names and endpoint are copied for display, the live service is handed to
        /// crmRepository, and metadata loading is awaited.
        /// </summary>
        public async void CrmLogin()
        {
            crmLoginWindow = new CrmLogin();
            crmLoginWindow.ConnectionToCrmCompleted += CrmLoginWindow_ConnectionToCrmCompleted;

            crmLoginWindow.ShowDialog();

            if (crmLoginWindow.CrmConnectionMgr != null && crmLoginWindow.CrmConnectionMgr.CrmSvc != null && crmLoginWindow.CrmConnectionMgr.CrmSvc.IsReady)
            {
                CRMOrg = crmLoginWindow.CrmConnectionMgr.CrmSvc.ConnectedOrgUniqueName.ToString();
                CRMFriednlyName = crmLoginWindow.CrmConnectionMgr.CrmSvc.ConnectedOrgFriendlyName.ToString();
                CRMAPI = crmLoginWindow.CrmConnectionMgr.CrmSvc.CrmConnectOrgUriActual.ToString();

                crmRepository.CrmClient = crmLoginWindow.CrmConnectionMgr.CrmSvc;

                this.IsInProgress = true;
                this.CrmLoginIsEnabled = false;
                UILogger.ProgressMessage = "Loading CRM meta data. This could take a while!";
                // Forced back to false even if the completion handler already set it true, so the
                // connected state shows only once the metadata has loaded.
                this.CrmConnected = false;

                this.IsInProgress = true;
                this.CrmLoginIsEnabled = false;

                await crmRepository.GetCrmServicesAsync();

                // Only reached after GetCrmServicesAsync completes; CRM login is re-enabled and
                // the progress text cleared.
                this.CrmConnected = true;
                this.IsInProgress = false;
                this.CrmLoginIsEnabled = true;
                UILogger.ProgressMessage = "";
            }
            else
            {
                CrmConnected = false;
            }
        }
        /// <summary>
        /// Closes the dialog from inside its own completion event, which makes ShowDialog in
        /// CrmLogin return and continue with the readiness check. Dispatcher.CurrentDispatcher is
        /// the dispatcher of whichever thread raises the event.
        /// </summary>
        private void CrmLoginWindow_ConnectionToCrmCompleted(object sender, EventArgs e)
        {
            if (sender is CrmLogin)
            {
                Dispatcher.CurrentDispatcher.Invoke(() =>
                {
                    ((CrmLogin)sender).Close();

                });
            }
            CrmConnected = true;
        }

        /// <summary>
        /// Enters registration mode, turning NotCrmConnected into the password-confirmation check,
        /// and asks the view to focus the confirmation box.
        /// </summary>
        public void Register()
        {
            DoRegistration = true;

            IsPassword2Focused = true;
        }

        /// <summary>
        /// Hands a fixed web address to Process.Start.
        /// </summary>
        public void Forgot()
        {
            Process.Start("https://www.app-portal.example/Account/ForgotPassword");
        }

        public string RegisterErrorMessage
        {
            set
            {
                this.registerErrorMessage = value;
                this.NotifyOfPropertyChange(() => this.RegisterErrorMessage);
                this.NotifyOfPropertyChange(() => this.RegisterErrorMessageVisibility);

            }
            get { return this.registerErrorMessage; }
        }

        /// <summary>
        /// Visible only for a non-empty message; ExecuteLogin clears it with an empty string at the
        /// start of every attempt, which collapses it.
        /// </summary>
        public Visibility RegisterErrorMessageVisibility
        {
            get
            {
                if (RegisterErrorMessage != null && RegisterErrorMessage.Length > 0)
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Calls the async void ExecuteLogin, so it returns before the sign-in completes; state
        /// changes arrive later through property notifications.
        /// </summary>
        public void Login()
        {
            ExecuteLogin();
        }

        /// <summary>
        /// Takes the registration path or the sign-in path depending on DoRegistration, using the
        /// backing fields userName and password directly. On success either path moves the default
        /// action from Login to Finish and enables CRM login. IsInProgress is cleared at the end,
        /// whatever the outcome.
        /// </summary>
        public async void ExecuteLogin()
        {
            UILogger.ProgressMessage = "Please wait!";
            this.IsInProgress = true;
            RegisterErrorMessage = string.Empty;

            if (DoRegistration)
            {
                // Registration returns an ApiResult whose Authenticated flag decides success; a
                // successful registration counts as signed in.
                ApiResult apiResult = await dataModelRepository.Register(this.userName, this.password);
                if (apiResult.Authenticated)
                {
                    this.IsAuthenticated = true;
                }
                else
                {
                    this.IsAuthenticated = false;
                    // Only the first error is shown. If the error list is empty, FirstOrDefault
                    // yields null and the error message stays collapsed.
                    this.RegisterErrorMessage = apiResult.Errors.FirstOrDefault();
                }

                if (this.IsAuthenticated)
                {
                    LoginIsDefault = false;
                    FinishIsDefault = true;

                    CrmLoginIsEnabled = true;
                }

            }
            else
            {
                // Sign-in returns only a bool, so a failure always shows the same fixed message
                // and leaves IsAuthenticated unchanged.
                if (await dataModelRepository.Login(this.userName, this.password))
                {
                    this.IsAuthenticated = true;
                    LoginIsDefault = false;
                    FinishIsDefault = true;

                    CrmLoginIsEnabled = true;
                }
                else
                {
                    this.RegisterErrorMessage = "Unknown user or wrong password";
                }
            }

            this.IsInProgress = false;
        }

        /// <summary>
        /// Exit closes with a false result and Finish with true, letting the caller tell them
        /// apart.
        /// </summary>
        public void Exit()
        {
            this.TryClose(false);
        }

        public void Finish()
        {
            this.TryClose(true);
        }

        #endregion Public Properties

        #region Public Methods

        /// <summary>
        /// MEF calls this once imports are set; everything is already wired in the constructor.
        /// </summary>
        public void OnImportsSatisfied()
        {
        }

        #endregion Public Methods

    }

    /// <summary>
    /// Deep-copies an object by serialising it to JSON with Json.NET and deserialising the text
    /// into a new instance of T.
    /// </summary>
    public static class ObjectCopier
    {
        public static T CloneJson<T>(this T source)
        {
            // Don't serialize a null object, simply return the default for that object
            if (ReferenceEquals(source, null))
            {
                return default(T);
            }

            // The copy is a new object graph, but only members Json.NET serialises survive. For
            // example, a private field with no serialisable property comes back at its default
            // value.
            return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(Newtonsoft.Json.JsonConvert.SerializeObject(source));
        }
    }
}
