using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Dynamic;
using System.Linq;
using System.Runtime.Serialization.Formatters;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Caliburn.Micro;
using Model;
using Model.Action;
using Model.ViewModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using PluginContract;
using Services.Classes;
using Services.Interfaces;
using UI.Abstract;
using UI.Views;

namespace UI.ViewModels
{
    /// <summary>
    /// Main window. It edits a tree of ActionSteps read from a data model, saves the tree back as
    /// JSON and executes it through the plug-ins.
    /// </summary>
    [Export(typeof (IShell))]
    public class ShellViewModel : Screen, IShell, IPartImportsSatisfiedNotification
    {
        public ObservableCollection<LogEntry> LogEntries { get; set; }
        private readonly IWindowManager windowManager;
        private ICrmRepository crmRepository;
        private IDataModelRepository dataModelRepository;
        private IStartSteps startSteps;
        private StepsViewModel startStepsViewModel;
        private IDataLoader dataLoader;
        private IAIRepository aiRepository;
        private IUILogger UILogger;

        private Random random = new Random();

        /// <summary>
        /// Filled by MEF from this assembly and the program folder. Loading and PluginTypes match
        /// steps to these by runtime type.
        /// </summary>
        [ImportMany(typeof (IPlugin))] public IEnumerable<Lazy<IPlugin, IPluginMetadata>> Plugins { get; set; }

        /// <summary>
        /// Root of the edited tree. It stays null until a model is loaded, which keeps save and
        /// execute disabled.
        /// </summary>
        public TreeNode<ActionStep> root;
        private int index;
        private SortableBindingList<TreeNode<ActionStep>> flatList;
        private SortableBindingList<ActionStep> templateList;
        private string windowTitle;
        private string progressMessage;
        private bool isInProgress;
        private string breadCrumb;
        private bool crmConnected;
        private TreeNode<ActionStep> selectedNode;
        private ActionStep selectedTemplate;
        private bool hasParentNode;
        private DataLoaderViewModel currentDataModelViewModel;
        private string buttonShowLogTitle;

        public SortableBindingList<TreeNode<ActionStep>> FlatList
        {
            get { return flatList; }
            set
            {
                flatList = value;
                NotifyOfPropertyChange(() => FlatList);
            }
        }

        public SortableBindingList<ActionStep> TemplateList
        {
            get { return templateList; }
            set
            {
                templateList = value;
                NotifyOfPropertyChange(() => TemplateList);
            }
        }

        public string WindowTitle
        {
            get { return windowTitle; }
            set
            {
                windowTitle = value;
                NotifyOfPropertyChange(() => WindowTitle);
            }
        }

        public string ProgressMessage
        {
            get { return progressMessage; }
            set
            {
                progressMessage = value;
                NotifyOfPropertyChange(() => ProgressMessage);
                // Added on the UI thread because ProgressMessage is also set from worker tasks
                // during load, save and execute. Index is incremented in the callback, so entries
                // are numbered in dispatch order.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    LogEntries.Insert(0, new LogEntry {Index = index++, DateTime = DateTime.Now, Message = value});
                }));
            }
        }

        public bool IsInProgress
        {
            get { return isInProgress; }
            set
            {
                isInProgress = value;
                buttonShowLogTitle = value ? "Hide Log" : "Show Log"; //the log shows while IsInProgress
                NotifyOfPropertyChange(() => IsInProgress);
                NotifyOfPropertyChange(() => ButtonShowLogTitle);
            }
        }

        public string BreadCrumb
        {
            get { return breadCrumb; }
            set
            {
                breadCrumb = value;
                NotifyOfPropertyChange(() => BreadCrumb);
            }
        }

        public bool CrmConnected
        {
            get { return crmConnected; }
            set
            {
                crmConnected = value;
                NotifyOfPropertyChange(() => CrmConnected);
                NotifyOfPropertyChange(() => CanLoadModel);
                NotifyOfPropertyChange(() => CanSaveModel);
                NotifyOfPropertyChange(() => CanExecuteModel);
            }
        }

        public TreeNode<ActionStep> SelectedNode
        {
            get { return selectedNode; }
            set
            {
                selectedNode = value;
                // The root and a null selection both count as having no parent.
                if (selectedNode?.Parent == null)
                {
                    HasParentNode = false;
                }
                else
                {
                    HasParentNode = true;
                }
                NotifyOfPropertyChange(() => SelectedNode);
                NotifyOfPropertyChange(() => CanAddActionStep);
                NotifyOfPropertyChange(() => CanRemoveActionStep);
                NotifyOfPropertyChange(() => FlatListGridIsVisible);
            }
        }

        public ActionStep SelectedTemplate
        {
            get { return selectedTemplate; }
            set
            {
                selectedTemplate = value;
                NotifyOfPropertyChange(() => SelectedTemplate);
            }
        }

        public bool HasParentNode
        {
            get { return hasParentNode; }
            set
            {
                hasParentNode = value;
                NotifyOfPropertyChange(() => HasParentNode);
            }
        }

        public List<ViewModelPlugin> PluginTypes
        {
            get
            {
                // Builds a new list on every read, taking each Type from a plug-in instance;
                // sorted by title.
                return Plugins.Select(s => new ViewModelPlugin {Title = s.Metadata.Title, Type = s.Value.GetType()}).OrderBy(o => o.Title).ToList();
            }
        }

        public bool CanLoadModel
        {
            get { return CrmConnected; }
        }

        private CompositionContainer CompositionContainer { get; set; }

        [ImportingConstructor]
        public ShellViewModel(CompositionContainer compositionContainer, IEventAggregator eventAggregator, IWindowManager windowManager, ICrmRepository crmRepository,
                              IDataModelRepository dataModelRepository, IStartSteps startSteps, IDataLoader dataLoader, IAIRepository aiRepository,
                              IUILogger uiLogger, string title)
        {
            WindowTitle = title;
            CrmConnected = false;

            ButtonShowLogTitle = "Show Log";

            CompositionContainer = compositionContainer;
            EventAggregator = eventAggregator;
            eventAggregator.Subscribe(this);

            this.windowManager = windowManager;
            this.crmRepository = crmRepository;
            this.dataModelRepository = dataModelRepository;
            this.startSteps = startSteps;
            startStepsViewModel = startSteps as StepsViewModel;

            this.dataLoader = dataLoader;

            this.aiRepository = aiRepository;

            this.UILogger = uiLogger;

            TemplateList = new SortableBindingList<ActionStep>();
            LogEntries = new ObservableCollection<LogEntry>();

            // Template steps are wired like tree steps, so renaming one also refreshes the
            // breadcrumb.
            var actionStep1 = getActionStep();
            actionStep1.Title = "DE Contact";
            var actionStep2 = getActionStep();
            actionStep2.Title = "DE Account";

            TemplateList.Add(actionStep1);
            TemplateList.Add(actionStep2);

            UILogger.OnProgressMessageChange += UILogger_OnProgressMessageChange;

            // Set to true here because the shell opens only after the sign-in steps return true.
            CrmConnected = true;
            IsInProgress = false;
        }

        private void UILogger_OnProgressMessageChange(UILogger m, EventArgs e)
        {
            ProgressMessage = UILogger.ProgressMessage;
        }

        /// <summary>
        /// With a loaded model the user is asked whether to save. Any answer other than yes closes
        /// without saving.
        /// </summary>
        public async void OnClose(CancelEventArgs args)
        {
            if (CanSaveModel)
            {
                var d = new SaveDialog();
                d.ShowDialog();
                IsInProgress = true;
                UILogger.ProgressMessage = "Save model";

                if (d.DialogResult.HasValue)
                {
                    if (d.DialogResult.Value)
                    {
                        await SaveModel(); //the program ends once the model is stored
                    }
                }
            }
            Application.Current.Shutdown();
            args.Cancel = false;
        }
        public void OnImportsSatisfied()
        {

        }

        private ActionStep getActionStep()
        {
            // ActionStep is a NonShared export, so each call gives a new step with its own title
            // and plug-in.
            var actionStep = CompositionContainer.GetExportedValue<ActionStep>();
            // Only steps created here are hooked to the breadcrumb refresh.
            actionStep.TitleChangedEvent += ActionStep_TitleChangedEvent;
            return actionStep;
        }
        public async void LoadModel()
        {
            if (windowManager.ShowDialog(dataLoader) == true)
            {
                IsInProgress = true;
                await Task.Run(() =>
                {
                    // The loader dialog sets CurrentDataModel before it closes with true.
                    currentDataModelViewModel = (dataLoader as DataLoaderViewModel);
                    var firstAction = getActionStep();
                    // The root step takes the model's name cut to 20 characters; a 25-character
                    // name keeps its first 20.
                    firstAction.Title = currentDataModelViewModel?.CurrentDataModel != null ? currentDataModelViewModel.CurrentDataModel.Name.Truncate(20) : "Start";
                    root = new TreeNode<ActionStep>(firstAction);
                    var converter = new ExpandoObjectConverter();
                    try
                    {
                        // ExpandoObjectConverter makes nested objects ExpandoObjects, so
                        // loadDataStructure can walk Children and Node dynamically.
                        var dynJson = JsonConvert.DeserializeObject<ExpandoObject>(currentDataModelViewModel.CurrentDataModel.Content, converter);
                        loadDataStructure(dynJson, root);
                    }
                    catch (Exception e)
                    {
                        // Broken content still leaves the root, so the tree always shows at least
                        // the start step.
                        UILogger.ProgressMessageDetail = $"Error, load of data structure: {e.Message}";
                    }
                    FlatList = TreeNode<ActionStep>.FlatList(root);
                    SelectedNode = root;
                    NotifyOfPropertyChange(() => FlatListGridIsVisible);
                    NotifyOfPropertyChange(() => CanSaveModel);
                    NotifyOfPropertyChange(() => CanExecuteModel);
                }).ConfigureAwait(true);

                IsInProgress = false;
            }
        }

        /// <summary>
        /// loads dynJson into node tree
        /// </summary>
        /// <param name="dynJson"></param>
        /// <param name="node"></param>
        private void loadDataStructure(dynamic dynJson, TreeNode<ActionStep> node)
        {
            // Each level needs Children, as in {"Children":[]}. Each child has a Node with a Title
            // and an optional Plugin holding PluginType, Configuration, MinIterations and
            // MaxIterations.
            foreach (dynamic item in dynJson.Children)
            {
                String s = String.Format("{0}", item.Node.Title as String);
                var actionStep = getActionStep();
                actionStep.Title = s;

                // The step is added before its plug-in is set up, so a plug-in error keeps the
                // step and its title.
                TreeNode<ActionStep> nodeCurrent = node.Add(actionStep);
                try
                {
                    if (item.Node.Plugin != null)
                    {
                        //Set PluginType as type
                        var pluginType = System.Type.GetType(item.Node.Plugin.PluginType as String);
                        var pluginTitle = Plugins.Where(s1 => s1.Value.GetType() == pluginType).FirstOrDefault().Metadata.Title;
                        // Order matters. ActionItemType creates a fresh plug-in, Configuration
                        // initialises it, and only then are the iteration bounds set on that
                        // instance.
                        nodeCurrent.Node.ActionItemType = new ViewModelPlugin { Title = pluginTitle, Type = pluginType };

                        nodeCurrent.Node.Configuration = item.Node.Plugin.Configuration as String;
                        nodeCurrent.Node.Plugin.MinIterations = Convert.ToInt32(item.Node.Plugin.MinIterations);
                        nodeCurrent.Node.Plugin.MaxIterations = Convert.ToInt32(item.Node.Plugin.MaxIterations);
                    }
                }
                catch (Exception e)
                {
                    UILogger.ProgressMessageDetail = $"Error, load of data structure: {e.Message}";
                }
                // Recurses even when the plug-in failed, so the subtree still loads.
                loadDataStructure(item, nodeCurrent);
            }
        }
        public bool CanSaveModel
        {
            get { return CrmConnected && root != null; }
        }

        private void printModel(TreeNode<ActionStep> treeNode)
        {
            foreach (TreeNode<ActionStep> item in treeNode.Children)
            {
                String s = String.Format("TITLE: {0}", item.Node.Title);
                if (item.Node.Plugin != null)
                {
                    var s2 = item.Node.Plugin.PluginType;
                    printModel(item);
                }
            }
        }

        public async Task SaveModel()
        {
            IsInProgress = true;
            UILogger.ProgressMessage = "Saving data model!";
            var task = Task.Run(() =>
            {
                var errors = new List<string>();
                // PreserveReferencesHandling writes repeated objects, such as parent links, as
                // $ref entries instead of looping. TypeNameHandling.Objects writes $type with
                // short assembly names, so plug-ins keep their concrete type.
                var result = JsonConvert.SerializeObject(root, Formatting.Indented,
                    new JsonSerializerSettings
                    {
                        PreserveReferencesHandling = PreserveReferencesHandling.Objects,
                        ReferenceLoopHandling = ReferenceLoopHandling.Serialize,
                        TypeNameHandling = TypeNameHandling.Objects,
                        TypeNameAssemblyFormat = FormatterAssemblyStyle.Simple,
                        Error = (sender, args) =>
                        {
                            errors.Add(args.ErrorContext.Error.Message);
                            args.ErrorContext.Handled = true;
                        }
                    });
                errors.ForEach(error => UILogger.ProgressMessage = $"Error, save of data model: {error}"); //a member that fails is left out of the saved model
                // Uses the model picked in the last LoadModel: its id, name and data URL are sent
                // unchanged with the new content.
                return this.dataModelRepository.UpdateModel(currentDataModelViewModel.CurrentDataModel.Id, currentDataModelViewModel.CurrentDataModel.Name,
                    currentDataModelViewModel.CurrentDataModel.DataUrl, result, startStepsViewModel.UserName, startStepsViewModel.Password);
            });
            // Runs on the UI context whether the save succeeds or throws, so the progress state
            // always resets.
            task.ContinueWith(antecedent =>
            {
                UILogger.ProgressMessage = "";
                IsInProgress = false;
            }, TaskScheduler.FromCurrentSynchronizationContext());
            try
            {
                await task;
            }
            catch (Exception e)
            {
                UILogger.ProgressMessage = $"Error, save of data model: {e.Message}";
            }
        }

        public string ButtonShowLogTitle
        {
            get { return buttonShowLogTitle; }
            set
            {
                buttonShowLogTitle = value;
                NotifyOfPropertyChange(() => ButtonShowLogTitle);
            }
        }

        public void ShowLog()
        {
            IsInProgress = !IsInProgress; //its setter gives the button its title
        }

        public bool CanExecuteModel
        {
            get { return CrmConnected && root != null; }
        }

        public async void ExecuteModel()
        {
            try
            {
                IsInProgress = true;

                await dataModelRepository.Action("Execute", startStepsViewModel.UserName, startStepsViewModel.Password);

                // Depth is 0 at the root; executeDataStructure raises it for each child level and
                // lowers it again afterwards.
                var log = new ExecuteLog {CurrentDepth = 0};
                var task = Task.Run(() =>
                {
                    executeDataStructure(root, log);
                });
                task.ContinueWith(antecedent => { IsInProgress = false; }, TaskScheduler.FromCurrentSynchronizationContext());
                await task;
                // Counts only results with a non-empty EntityId.
                UILogger.ProgressMessage = string.Format("Number of actions executed: {0}", log.RecordedActions.Count);
            }
            catch (Exception e)
            {
                UILogger.ProgressMessage = $"Error during execution: {e.Message}";
            }
        }

        /// <summary>
        /// Traverse datastructure and execute each step
        /// </summary>
        /// <param name="node"></param>
        private void executeDataStructure(TreeNode<ActionStep> node, ExecuteLog execLog)
        {
            if (node == null)
            {
                return;
            }
            var plugin = node.Node.Plugin;
            UILogger.ProgressMessage = $"Currently running Action Item: {node.Node.Title}";
            var iterations = 0;
            // Kept so that every iteration and every child starts from the data this node was
            // entered with, not whatever a sibling left behind.
            var parentReferenceData = execLog.ParentReferenceData;
            // The root runs once. Any other node runs zero times, skipping its subtree, unless it
            // has a plug-in with MinIterations of 0 or more and MaxIterations above 0.
            if (node.Parent == null)
            {
                iterations = 1;
            }
            if (plugin != null && plugin.MinIterations >= 0 && plugin.MaxIterations > 0)
            {
                // Next's upper bound is exclusive, hence the +1: Min 2 and Max 5 give 2 to 5 runs.
                // Min above Max + 1 makes Next throw.
                iterations = random.Next(plugin.MinIterations, plugin.MaxIterations + 1);
            }
            for (int iterationCount = 0; iterationCount < iterations; iterationCount++)
            {
                ReferenceData[] result = new ReferenceData[0];
                ReferenceData refDataObject = new ReferenceData();                
                if (plugin != null)
                {
                    execLog.ParentReferenceData = parentReferenceData;
                    // Blocks this worker thread until the plug-in finishes. ParentReferenceData
                    // tells the plug-in which parent record it runs under.
                    result = plugin.Execute(execLog).Result;
                    foreach (ReferenceData item in result)
                    {
                        refDataObject = ObjectCopier.CloneJson(item);
                        if (refDataObject.EntityId != Guid.Empty)
                        {
                            UILogger.ProgressMessage = $"New Object: {refDataObject.EntityId}";
                            execLog.RecordedActions.Add(new RecordedAction { Title = $"Currently running Action Item: {node.Node.Title} - {iterationCount}",
                                                                             RefData = refDataObject, Depth = execLog.CurrentDepth, Iteration = iterationCount });
                        }                            
                    }                    
                }
                foreach (TreeNode<ActionStep> item in node.Children)
                {
                    execLog.CurrentDepth++;
                    execLog.ParentReferenceData = parentReferenceData;
                    // With no results the child runs once under this node's parent data. Otherwise
                    // it runs once per result with a non-empty EntityId, that result becoming its
                    // parent.
                    if  (result.Count() == 0)
                    {
                        executeDataStructure(item, execLog);
                    }
                    else
                    {
                        foreach (ReferenceData record in result)
                        {
                            if (record.EntityId != System.Guid.Empty)
                            {
                                execLog.ParentReferenceData = record;
                                executeDataStructure(item, execLog);
                            }                                
                        }
                    }
                    execLog.CurrentDepth--;
                }
            }
        }

        public bool CanRemoveActionStep
        {
            get { return SelectedNode != null; }
        }

        public void RemoveActionStep()
        {
            try
            {
                var selectedNode = SelectedNode;
                // The root has no parent, so removing it throws. The catch logs this and the tree
                // stays as it was.
                selectedNode.Parent.Remove(selectedNode.Node);
                SelectedNode = selectedNode.Parent;
                updateFlatList();
            }
            catch (Exception e)
            {
                UILogger.ProgressMessage = $"Error, remove of step: {e.Message}";
            }
        }

        public bool CanAddActionStep
        {
            get { return SelectedNode != null; }
        }

        public void AddActionStep()
        {
            // Reset to false, then set back to true, so the binding sees a change and focuses the
            // new title even when the flag was already true.
            IsTitleFocused = false;
            NotifyOfPropertyChange(() => IsTitleFocused);
            var actionStep = getActionStep();
            // The new step becomes a child of the selection and is then selected itself.
            var node = SelectedNode.Add(actionStep);
            SelectedNode = node;
            updateFlatList();
            IsTitleFocused = true;
            NotifyOfPropertyChange(() => IsTitleFocused);
        }

        private void ActionStep_TitleChangedEvent()
        {
            if (SelectedNode != null)
            {
                BreadCrumb = GetBreadCrumb(SelectedNode);
            }
        }

        public Visibility FlatListGridIsVisible
        {
            get
            {
                if (FlatList == null)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        public bool IsTitleFocused { get; set; }

        public void FlatListOnSelectionChanged(SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                // Only the first added item counts, and the list is rebuilt around the new
                // selection.
                SelectedNode = e.AddedItems[0] as TreeNode<ActionStep>;
                updateFlatList();
                BreadCrumb = GetBreadCrumb(SelectedNode);
            }
        }

        public string GetBreadCrumb(TreeNode<ActionStep> actionStep)
        {
            var stack = new Stack<string>();
            // Titles are pushed leaf first, so enumeration yields the root first: root / child /
            // leaf.
            stack.Push(actionStep.Node.Title);
            TreeNode<ActionStep> parent;
            for (parent = actionStep.Parent; parent != null; parent = parent.Parent)
            {
                stack.Push(parent.Node.Title);
            }

            string stackString = "";
            foreach (var s in stack)
            {
                stackString += $"{s} / ";
            }
            // Cuts from the last '/', which leaves a trailing space: "Start / Contacts / " becomes
            // "Start / Contacts ".
            return stackString.Remove(stackString.LastIndexOf('/'));
        }

        private void updateFlatList()
        {
            FlatList = TreeNode<ActionStep>.FlatList(SelectedNode);
        }

        public void PluginTypeSelectionChanged(SelectionChangedEventArgs e)
        {
        }

        private Caliburn.Micro.IEventAggregator EventAggregator { get; set; }


    }
}
