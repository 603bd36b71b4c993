// Replacement for Caliburn.Micro's IWindowManager / WindowManager: shows a view model's view as a dialog window.
using System;
using System.Windows;
using System.Windows.Data;

namespace Caliburn.Micro
{
    public interface IWindowManager
    {
        bool? ShowDialog(object rootModel, object context = null);
    }

    public class WindowManager : IWindowManager
    {
        public bool? ShowDialog(object rootModel, object context = null)
        {
            var view = LocateView(rootModel);
            // The window gets no Owner here, whereas Caliburn sets the active window as owner.
            var window = view as Window ?? new Window { Content = view, SizeToContent = SizeToContent.WidthAndHeight };
            ViewModelBinder.Bind(rootModel, view, context);
            window.DataContext = rootModel;

            var screen = rootModel as Screen;
            // as Caliburn does, a view that binds its own Title keeps it
            if (screen != null && BindingOperations.GetBindingExpression(window, Window.TitleProperty) == null)
            {
                window.Title = screen.DisplayName;
            }

            bool? result = null;
            EventHandler<bool?> closing = (sender, dialogResult) =>
            {
                result = dialogResult;
                window.Close();
            };
            if (screen != null)
            {
                screen.Closing += closing;
            }
            window.Loaded += (sender, e) => (rootModel as IActivate)?.Activate();
            try
            {
                window.ShowDialog();
            }
            finally
            {
                if (screen != null)
                {
                    screen.Closing -= closing;
                }
            }
            return result;
        }

        /// <summary>
        /// Caliburn's naming rule: ...ViewModels.XViewModel is shown by ...Views.XView of the same assembly.
        /// </summary>
        public static UIElement LocateView(object model)
        {
            var modelType = model.GetType();
            var viewName = modelType.FullName.Replace(".ViewModels.", ".Views.");
            viewName = viewName.Substring(0, viewName.Length - "Model".Length);
            // A missing view type throws here, whereas Caliburn's ViewLocator shows a "Cannot find
            // view" text instead.
            var viewType = modelType.Assembly.GetType(viewName, true);
            return (UIElement)Activator.CreateInstance(viewType);
        }
    }
}
