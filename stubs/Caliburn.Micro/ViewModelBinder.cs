// Replacement for Caliburn.Micro's ViewModelBinder: the view's DataContext is the model, and every named
// Button calls the model's public method of the same name, enabled by its Can<Name> property where there is one.
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace Caliburn.Micro
{
    public static class ViewModelBinder
    {
        public static void Bind(object viewModel, DependencyObject view, object context)
        {
            var element = view as FrameworkElement;
            if (element == null)
            {
                return;
            }
            element.DataContext = viewModel;
            if (element.IsLoaded)
            {
                BindButtons(viewModel, element);
            }
            else
            {
                element.Loaded += (sender, e) => BindButtons(viewModel, element);
            }
        }

        private static void BindButtons(object viewModel, DependencyObject parent)
        {
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                var button = child as Button;
                if (button != null && !string.IsNullOrEmpty(button.Name) && button.Tag == null)
                {
                    BindButton(viewModel, button);
                }
                // a child with its own model (a plug-in's view) is bound by that model
                var childElement = child as FrameworkElement;
                if (childElement == null || childElement.DataContext == viewModel)
                {
                    BindButtons(viewModel, child);
                }
            }
        }

        private static void BindButton(object viewModel, Button button)
        {
            var method = viewModel.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(m => m.Name == button.Name && m.GetParameters().Length == 0);
            if (method == null)
            {
                return;
            }
            button.Tag = method;
            button.Click += (sender, e) => method.Invoke(viewModel, null);
            if (viewModel.GetType().GetProperty("Can" + button.Name) != null)
            {
                button.SetBinding(UIElement.IsEnabledProperty, new Binding("Can" + button.Name) { Source = viewModel });
            }
        }
    }
}
