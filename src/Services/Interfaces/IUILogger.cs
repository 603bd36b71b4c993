/*
 * Declares progress text shared between services and the UI, with a change event typed by
 * UILogger's own delegate.
 */
using Services.Classes;

namespace Services.Interfaces
{
    public interface IUILogger
    {
        string ProgressMessage { get; set; }
        string ProgressMessageDetail { get; set; }

        event Services.Classes.UILogger.OnProgressMessageChangeHandler OnProgressMessageChange;
    }
}
