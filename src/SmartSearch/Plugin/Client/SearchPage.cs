/*
 * Declares the client-side report page for the search. The page shows the standard time range and
 * entity filters next to its own custom filter, limits entity selection to cameras, turns charts
 * off and supports tiles. Six result columns are laid out, one of them an image thumbnail. Each
 * field's Name is taken from SearchColumnName and identifies its column in the result data, while
 * DisplayName is only the header text the user sees.
 */
using System.Collections.Generic;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Media;
using Genetec.Sdk.Workspace.Pages;

namespace SmartSearch.Plugin.Client
{
    [PageAttribute(typeof(SearchPageDescriptor))]
    public class SearchPage : ReportPage
    {
        /// <summary>
        /// One filter instance is created with the page and returned by CustomFilter on every read,
        /// so the same object holds the user's custom search settings for the page's lifetime.
        /// </summary>
        private readonly SearchPageFilter _mPageFilter = new SearchPageFilter();
        public override bool SupportsTiles => true;

        protected override ReportFilter CustomFilter => _mPageFilter;

        protected override bool DisplayTimeRangeFilter => true;

        protected override bool DisplayEntityFilter => true;

        public override List<ReportField> Fields { get; } = new List<ReportField>
        {
            new ReportField
            {
                // The camera column is the only field marked IsSource, which ties each result row
                // to the camera whose Guid it holds.
                Type = ReportFieldType.Guid,
                Name = SearchColumnName.SourceId,
                DisplayName = "Camera",
                IsSource = true,
                InitialWidth = 220
            },
            new ReportField
            {
                Type = ReportFieldType.DateTime,
                Name = SearchColumnName.StartTimestamp,
                DisplayName = "Start Time",
                InitialWidth = 140
            },
            new ReportField
            {
                Type = ReportFieldType.DateTime,
                Name = SearchColumnName.EventTimestamp,
                DisplayName = "Event Time",
                InitialWidth = 140
            },
            new ReportField
            {
                Type = ReportFieldType.DateTime,
                Name = SearchColumnName.EndTimestamp,
                DisplayName = "End Time",
                InitialWidth = 140
            },
            new ReportField
            {
                Type = ReportFieldType.Text,
                Name = SearchColumnName.Attribute,
                DisplayName = "Attribute",
                InitialWidth = 200
            },
            new ReportField
            {
                Type = ReportFieldType.Image,
                Name = SearchColumnName.Thumbnail,
                DisplayName = "Thumbnail",
                ImageMaxHeight = 160,
                ImageMaxWidth = 90,
                InitialWidth = 90
            },
        };

        /// <summary>
        /// Only cameras can be chosen in the entity filter, which matches the Guid source column
        /// above.
        /// </summary>
        protected override List<EntityType> EntityTypes { get; } = new List<EntityType>()
        {
            EntityType.Camera
        };

        public override bool SupportsCharts => false;
    }
}
