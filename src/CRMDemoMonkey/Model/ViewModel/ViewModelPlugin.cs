using System;

namespace Model.ViewModel
{
    /// <summary>
    /// A plug-in type as the editor offers it.
    /// </summary>
    public class ViewModelPlugin
    {
        public string Title { get; set; }
        public Type Type { get; set; }

        /// <summary>
        /// The same plug-in type: the plug-in picker finds a loaded step's type among PluginTypes.
        /// </summary>
        public override bool Equals(object obj)
        {
            return (obj as ViewModelPlugin)?.Type == Type;
        }

        /// <summary>
        /// Hashes Type alone so it agrees with Equals, and titles don't count. A null Type hashes
        /// to 0.
        /// </summary>
        public override int GetHashCode()
        {
            return Type?.GetHashCode() ?? 0;
        }
    }
}
