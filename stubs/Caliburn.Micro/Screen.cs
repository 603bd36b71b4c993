// Replacement for Caliburn.Micro's Screen, IActivate and ActivationEventArgs.
using System;

namespace Caliburn.Micro
{
    public interface IActivate
    {
        void Activate();
    }

    public class ActivationEventArgs : EventArgs
    {
        public bool WasInitialized { get; set; }
    }

    public class Screen : PropertyChangedBase, IActivate
    {
        private string displayName;
        private bool initialized;

        public Screen()
        {
            displayName = GetType().FullName;
        }

        public event EventHandler<ActivationEventArgs> Activated;

        /// <summary>
        /// Raised by TryClose with the dialog result; the window that shows this screen closes on it.
        /// </summary>
        public event EventHandler<bool?> Closing;

        public string DisplayName
        {
            get { return displayName; }
            set
            {
                displayName = value;
                NotifyOfPropertyChange(() => DisplayName);
            }
        }

        public bool IsActive { get; private set; }

        /// <summary>
        /// Raises Activated again on every call, even when already active, whereas Caliburn returns
        /// early when IsActive is true.
        /// </summary>
        public void Activate()
        {
            var wasInitialized = !initialized;
            initialized = true;
            IsActive = true;
            Activated?.Invoke(this, new ActivationEventArgs { WasInitialized = wasInitialized });
        }

        public void TryClose(bool? dialogResult = null)
        {
            IsActive = false;
            Closing?.Invoke(this, dialogResult);
        }
    }
}
