namespace Model
{
    /// <summary>
    /// A data model as the demo-data web service stores it: its tree of steps is the JSON in Content.
    /// </summary>
    public class DataModel
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Content { get; set; }
        public string DataUrl { get; set; }
        /// <summary>
        /// Share and UnShare change this on the service; a local copy is refreshed only when it is
        /// loaded again.
        /// </summary>
        public bool IsShared { get; set; }
    }

    /// <summary>
    /// A data model that a user shared with everyone.
    /// </summary>
    public class SharedDataModel : DataModel
    {
    }
}
