namespace Plugins.ViewModel
{
    /// <summary>
    /// The view model of a plug-in's configuration view (BasePlugin's view model type).
    /// </summary>
    public interface IViewModel
    {
    }
}
