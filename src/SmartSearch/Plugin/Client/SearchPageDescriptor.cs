/*
 * Describes a search page to the workspace with a fixed identity, display text, category, icons,
 * status bar color and a privilege check.
 */
using Genetec.Sdk.Workspace.Pages;
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SmartSearch.Plugin.Client
{
    public class SearchPageDescriptor : PageDescriptor
    {
        #region PageDescriptor Members
        /// <summary>
        /// Getter-only initializers like this one run once per descriptor instance, so each read
        /// returns the same value.
        /// </summary>
        public override Guid Type { get; } = SearchReportId.Value;

        public override string Name => "Torvonix Smart Search";

        public override string Description => "Search for people or vehicles from Torvonix cameras.";

        public override Guid CategoryId { get; } = Guid.Parse("{789E8929-5211-47bc-B834-2F27513D332C}");

        /// <summary>
        /// Pack URIs load images stored as resources in the SmartSearch assembly.
        /// </summary>
        public override ImageSource Icon { get; } = new BitmapImage(new Uri("pack://application:,,,/SmartSearch;component/Resources/Images/plugin_icon_2.png"));

        public override ImageSource Thumbnail { get; } = new BitmapImage(new Uri("pack://application:,,,/SmartSearch;component/Resources/Images/plugin_icon_1.png"));

        public override TaskIconColor IconColor => TaskIconColor.Teal; // Status bar icon color

        public override bool AllowOfflineExecution => true;

        public override bool HasPrivilege()
        {
            // Returns true only when the security manager reports this fixed privilege as granted.
            return m_sdk.SecurityManager.IsPrivilegeGranted(new Guid("ED9C90A8-87DC-9AF6-E15A-DE6CF3C8D72E"));
        }
        #endregion
    }
}
