/*
 * Holds the current progress message and its detail for the UI. Setting ProgressMessage raises
 * OnProgressMessageChange with this logger as sender, while setting the detail raises nothing.
 */
using Services.Interfaces;
using System;
using System.ComponentModel.Composition;

namespace Services.Classes
{
    [Export(typeof(IUILogger))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class UILogger : IUILogger
    {
        /// <summary>
        /// Sent as the event arguments; it stays null unless a caller assigns it.
        /// </summary>
        public EventArgs e = null;
        public delegate void OnProgressMessageChangeHandler(UILogger m, EventArgs e);
        public event OnProgressMessageChangeHandler OnProgressMessageChange;

        private string progressMessage;

        public string ProgressMessage
        {
            get { return this.progressMessage; }
            set {
                this.progressMessage = value;
                // Raised on every set, even when the value is unchanged.
                if (OnProgressMessageChange != null)
                {
                    OnProgressMessageChange(this, e);
                }
            }
        }

        private string progressMessageDetail;

        public string ProgressMessageDetail
        {
            get { return this.progressMessageDetail; }
            set { this.progressMessageDetail = value; }
        }

    }
}
