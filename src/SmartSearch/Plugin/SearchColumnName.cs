namespace SmartSearch.Plugin
{
    /// <summary>
    /// Defines the names of the columns in the search results.
    /// </summary>
    public static class SearchColumnName
    {
        /// <summary>
        /// The Source ID column.
        /// </summary>
        public const string SourceId = "SourceId";

        /// <summary>
        /// The start timestamp column.
        /// </summary>
        public const string StartTimestamp = "StartTimeStamp";

        /// <summary>
        /// The event timestamp column.
        /// </summary>
        public const string EventTimestamp = "EventTimestamp";

        /// <summary>
        /// The end timestamp column.
        /// </summary>
        public const string EndTimestamp = "EndTimeStamp";

        /// <summary>
        /// The attribute column.
        /// </summary>
        public const string Attribute = "Attribute";

        /// <summary>
        /// The thumbnail column.
        /// </summary>
        public const string Thumbnail = "Thumbnail";
    }
}
