/*
 * Presents the user's stored data models and lets them pick one, create a new one, remove one, or
 * toggle its shared state. All repository calls use the UserName and Password held by the
 * start-steps view model. The list is reloaded each time the screen is activated, but only once
 * the start steps report a CRM connection. Load and NewDataModel set CurrentDataModel and close
 * with true, and Cancel closes with false. Progress text raised by the UI logger is mirrored into
 * ProgressMessage for the view.
 */
using Caliburn.Micro;
using Model;
using Services.Classes;
using Services.Interfaces;
using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Threading.Tasks;
using System.Windows;
using UI.Abstract;


namespace UI.ViewModels
{
    /// <summary>
    /// Registered with MEF under IDataLoader, so other parts receive this screen through that
    /// interface.
    /// </summary>
    [Export(typeof(IDataLoader))]
    public class DataLoaderViewModel : Screen, IDataLoader, IPartImportsSatisfiedNotification
    {
        
        private readonly IWindowManager windowManager;
        private IDataModelRepository dataModelRepository;
        private IAIRepository aiRepository;
        private Model.DataModel selectedDataModel;
        private Model.DataModel currentDataModel;
        private IUILogger UILogger;
        private readonly INewDataModel newDataModel;
        private ICrmRepository crmRepository;
        private string progressMessage;
        private bool isInProgress;
        private string newDataItem;
        private bool sampleData;
        private StepsViewModel startStepsViewModel;

        [ImportingConstructor]
        public DataLoaderViewModel(CompositionContainer compositionContainer, IEventAggregator eventAggregator, IWindowManager windowManager, IDataModelRepository dataModelRepository, IStartSteps startSteps, INewDataModel newDataModel, ICrmRepository crmRepository, IAIRepository aiRepository, IUILogger uiLogger)
        {
            this.CompositionContainer = compositionContainer;
            EventAggregator = eventAggregator;
            EventAggregator.Subscribe(this);
            this.windowManager = windowManager;
            this.dataModelRepository = dataModelRepository;
            this.crmRepository = crmRepository;
            this.newDataModel = newDataModel;
            this.aiRepository = aiRepository;
            UILogger = uiLogger;

            // Relays every progress change from the shared logger, including messages set by this
            // class, into the bindable ProgressMessage.
            UILogger.OnProgressMessageChange += UILogger_OnProgressMessageChange;
            // Held as the concrete StepsViewModel so CrmConnected, UserName and Password can be
            // read on later calls.
            startStepsViewModel = startSteps as StepsViewModel;
            DisplayName = "Load your Data Model";
            DataModels = new BindableCollection<DataModel>();
            this.Activated += DataLoaderViewModel_Activated;
        }

        private void DataLoaderViewModel_Activated(object sender, ActivationEventArgs e)
        {
            // Until the CRM connection is made, activation leaves DataModels as it was.
            if (startStepsViewModel.CrmConnected)
            {
                RefreshDataModel();
            }
        }

        private void UILogger_OnProgressMessageChange(UILogger m, EventArgs e)
        {
            // Reassigning the property raises change notification, so the view shows the logger's
            // latest text.
            ProgressMessage = UILogger.ProgressMessage;
        }

        public BindableCollection<DataModel> DataModels
        {
            get;
            private set;
        }

        public DataModel SelectedDataModel
        {
            get
            {
                return selectedDataModel;
            }
            // CanRemove, CanShare, CanUnShare, CanLoad and both visibility properties are computed
            // from the selection, so each is re-notified here for its bound control to
            // re-evaluate.
            set
            {
                selectedDataModel = value;
                NotifyOfPropertyChange(() => SelectedDataModel);
                NotifyOfPropertyChange(() => CanRemove);
                NotifyOfPropertyChange(() => CanShare);
                NotifyOfPropertyChange(() => CanUnShare);
                NotifyOfPropertyChange(() => ShareVisibility);
                NotifyOfPropertyChange(() => NotShareVisibility);

                NotifyOfPropertyChange(() => CanLoad);
            }
        }


        public Model.DataModel CurrentDataModel
        {
            get
            {
                return this.currentDataModel;
            }
            set
            {
                this.currentDataModel = value;
                this.NotifyOfPropertyChange(() => CurrentDataModel);
            }
        }

        private IEventAggregator EventAggregator { get; set; }
        private CompositionContainer CompositionContainer { get; set; }

        public void OnImportsSatisfied()
        {
        }

        public string ProgressMessage
        {
            get
            {
                return progressMessage;
            }
            set
            {
                progressMessage = value;
                NotifyOfPropertyChange(() => ProgressMessage);
            }
        }

        public bool IsInProgress
        {
            get
            {
                return isInProgress;
            }
            set
            {
                isInProgress = value;
                NotifyOfPropertyChange(() => IsInProgress);
            }
        }

        public string NewDataItem
        {
            get
            {
                return newDataItem;
            }
            set
            {
                newDataItem = value;

                NotifyOfPropertyChange(() => NewDataItem);

            }
        }

        public bool SampleData
        {
            get
            {
                return sampleData;
            }
            set
            {
                sampleData = value;
                NotifyOfPropertyChange(() => SampleData);
            }
        }

        /// <summary>
        /// Clears the list before the await, so the view shows an empty list while loading. A null
        /// result leaves it empty, and IsInProgress is reset afterwards either way.
        /// </summary>
        public async void RefreshDataModel()
        {

            UILogger.ProgressMessage = "Loading your Data Model";

            this.DataModels.Clear();
            IsInProgress = true;
            var dataModels = await dataModelRepository.LoadModelAsync(startStepsViewModel.UserName, startStepsViewModel.Password);
            if (dataModels != null)
            {
                foreach (var dataModel in dataModels)
                {
                    DataModels.Add(dataModel);
                }
            }
            IsInProgress = false;
        }

        public void NewDataModel()
        {
            // ShowDialog returns a nullable bool, so a false or null dialog result leaves
            // CurrentDataModel and this screen untouched.
            if (windowManager.ShowDialog(newDataModel) == true)
            {
                // Cast to the concrete type to read the model the dialog created.
                var dataModelViewModel = newDataModel as NewDataModelViewModel;
                CurrentDataModel = dataModelViewModel.NewDataModel;
                // Closes with true so the caller sees the same success result as Load.
                this.TryClose(true);
            }

        }

        public bool CanRemove
        {
            get
            {
                return SelectedDataModel != null;
            }
        }
        public async void Remove()
        {
            var dataModel = SelectedDataModel; //the selection may change while the service removes it
            // The synchronous repository call runs on the thread pool so the UI thread stays
            // responsive.
            var task = Task.Run<bool>(() => dataModelRepository.Remove(dataModel.Id, startStepsViewModel.UserName, startStepsViewModel.Password));

            try
            {
                // The item leaves the list only when the repository reports true, and a false
                // result changes nothing. An exception from the repository surfaces at this await
                // and is caught below.
                if (await task)
                {
                    DataModels.Remove(dataModel);
                    CurrentDataModel = null;
                }
            }
            catch (Exception e)
            {
                UILogger.ProgressMessage = $"Error, remove of data model: {e.Message}";
            }

        }

        public bool CanShare
        {
            get
            {
                return SelectedDataModel != null && !SelectedDataModel.IsShared;
            }
        }
        public async void Share()
        {


            this.UILogger.ProgressMessage = "Sharing Data Model";
            this.IsInProgress = true;
            await Task.Run(() =>
            {
                // The inner task's Result blocks only this pool thread, not the UI.
                // SelectedDataModel is read when the task runs, not when Share was called.
                var result = Task.Run<bool>(() => this.dataModelRepository.Share(this.SelectedDataModel.Id, startStepsViewModel.UserName, startStepsViewModel.Password)).Result;
                // The repository's bool is stored directly as the model's shared flag.
                this.SelectedDataModel.IsShared = result;
            }).ConfigureAwait(true);

            this.IsInProgress = false;
            // Reloads the list from the repository so the shown shared states come from the
            // server.
            RefreshDataModel();

        }
        public bool CanUnShare
        {
            get
            {
                return SelectedDataModel != null && SelectedDataModel.IsShared;
            }
        }
        public async void UnShare()
        {


            this.UILogger.ProgressMessage = "Unsharing Data Model";
            this.IsInProgress = true;
            await Task.Run(() =>
            {
                // Follows the same pattern as Share, storing the repository's bool into IsShared.
                var result = Task.Run<bool>(() => this.dataModelRepository.UnShare(this.SelectedDataModel.Id, startStepsViewModel.UserName, startStepsViewModel.Password)).Result;
                this.SelectedDataModel.IsShared = result;
            }).ConfigureAwait(true);

            this.IsInProgress = false;
            RefreshDataModel();

        }

        /// <summary>
        /// With a selection, exactly one of the two share visibilities is Visible. For example,
        /// IsShared false gives Visible here and Collapsed below, and no selection collapses both.
        /// </summary>
        public Visibility ShareVisibility
        {
            get
            {
                return CanShare ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        public Visibility NotShareVisibility
        {
            get
            {
                return CanUnShare ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public bool CanLoad
        {
            get
            {
                return SelectedDataModel != null;
            }
        }

        public void Load()
        {
            // Hands the selection to the caller through CurrentDataModel.
            CurrentDataModel = SelectedDataModel;
            // Closing with true gives ShowDialog a true result.
            this.TryClose(true);
        }


        public void Cancel()
        {
            // Closes with false and leaves CurrentDataModel as it was.
            this.TryClose(false);
        }
    }
}
