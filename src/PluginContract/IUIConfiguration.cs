/*
 * A UI element whose settings round-trip through a configuration string.
 */
using System.Windows;

namespace PluginContract
{
    public interface IUIConfiguration
    {
        UIElement Content { get; }
        void InitConfigData(

            string configuration);
        string GetConfigData();
    }
}
