using System;

namespace Model.ViewModel
{
    /// <summary>
    /// A line of the editor's log.
    /// </summary>
    public class LogEntry
    {
        /// <summary>
        /// Index counts up per shell instance, and the newest entries are inserted at the top.
        /// </summary>
        public int Index { get; set; }
        public DateTime DateTime { get; set; }
        public string Message { get; set; }
    }
}
