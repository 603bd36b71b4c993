/*
 * Startup ties Execute to the UI thread, then builds a MEF container over this assembly and the
 * current directory's DLLs. It registers the container itself, an event aggregator, a window
 * manager and a title string. It then shows the sign-in steps as a dialog, and shows the shell
 * only after that dialog succeeds.
 */
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Windows;
using Caliburn.Micro;
using UI.Abstract;

namespace UI
{
    /// <summary>
    /// The start: the MEF container over the program and its folder, the sign-in steps, then the shell.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            Execute.InitializeWithDispatcher();

            var container = new CompositionContainer(new AggregateCatalog(new AssemblyCatalog(typeof(App).Assembly), new DirectoryCatalog(".")));
            var batch = new CompositionBatch();
            batch.AddExportedValue(container);
            batch.AddExportedValue<IEventAggregator>(new EventAggregator());
            batch.AddExportedValue<IWindowManager>(new WindowManager());
            batch.AddExportedValue("CRM Demo Monkey");
            container.Compose(batch);

            var windowManager = container.GetExportedValue<IWindowManager>();
            // ShowDialog returns a bool?, so a dialog closed with false or null skips the shell
            // and goes straight to Shutdown.
            if (windowManager.ShowDialog(container.GetExportedValue<IStartSteps>()) == true)
            {
                windowManager.ShowDialog(container.GetExportedValue<IShell>());
            }
            Shutdown();
        }
    }
}
