/*
 * A dialog model that creates a named, empty data model on the demo-data service. Every change to
 * Name re-announces CanCreate, which stays false while the name is empty or only whitespace.
 * Create sends the name, a tree with no steps, and the credentials from IStartSteps to the
 * repository. It keeps the returned model in NewDataModel and closes with true. Cancel closes with
 * false and leaves NewDataModel null.
 */
using Caliburn.Micro;
using Model;
using Services.Interfaces;
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using UI.Abstract;

namespace UI.ViewModels
{
    [Export(typeof(INewDataModel))]
    public class NewDataModelViewModel : Screen, INewDataModel
    {
        /// <summary>
        /// Content of a model without steps, as LoadModel reads it.
        /// </summary>
        private const string EmptyModelContent = "{\"Children\":[]}";

        private readonly IDataModelRepository dataModelRepository;
        private readonly IStartSteps startSteps;
        private string name;
        private DataModel newDataModel;

        [ImportingConstructor]
        public NewDataModelViewModel(IDataModelRepository dataModelRepository, IStartSteps startSteps)
        {
            this.dataModelRepository = dataModelRepository;
            this.startSteps = startSteps;
            DisplayName = "New Data Model";
        }

        public string Name
        {
            get { return name; }
            set
            {
                name = value;
                NotifyOfPropertyChange(() => Name);
                // Without this line, a button enabled through CanCreate would not follow edits to
                // the name.
                NotifyOfPropertyChange(() => CanCreate);
            }
        }

        public DataModel NewDataModel
        {
            get { return newDataModel; }
            private set
            {
                newDataModel = value;
                NotifyOfPropertyChange(() => NewDataModel);
            }
        }

        public bool CanCreate
        {
            get { return !string.IsNullOrWhiteSpace(Name); }
        }

        public async Task Create()
        {
            NewDataModel = await dataModelRepository.CreateModel(Name, EmptyModelContent, startSteps.UserName, startSteps.Password);
            // The dialog closes only after CreateModel completes; if that call throws, the await
            // rethrows and the dialog stays open.
            TryClose(true);
        }

        public void Cancel()
        {
            TryClose(false);
        }
    }
}
