// Stand-in for DotNetNuke: pages (DotNetNuke.Entities.Tabs), only the members the module calls.
using System.Collections.Generic;
using System.Linq;
using DotNetNuke.Common;
using DotNetNuke.ComponentModel.DataAnnotations;
using DotNetNuke.Data;
using DotNetNuke.Entities.Portals;

namespace DotNetNuke.Entities.Tabs
{
    [TableName("Tabs")]
    [PrimaryKey("TabID", "TabID")]
    public class TabInfo
    {
        public int TabID { get; set; } = -1;
        public string TabName { get; set; } = string.Empty;
        public int Level { get; set; }
        public bool IsVisible { get; set; } = true;
        public string CultureCode { get; set; } = string.Empty;

        /// <summary>
        /// TabName after "..." for each level below the top.
        /// </summary>
        public string IndentedTabName => new string('.', Level * 3) + TabName;
        public string LocalizedTabName => TabName;
        /// <summary>
        /// The page's absolute address on the current portal alias.
        /// </summary>
        public string FullUrl => Globals.AddHTTP(PortalController.Instance.GetCurrentPortalSettings().PortalAlias.HTTPAlias + Globals.NavigateURL(TabID));
    }

    public class TabController
    {
        /// <summary>
        /// The portal's pages that are not deleted, without excludeTabId; a "&lt;None Specified&gt;" entry (TabID -1)
        /// first when includeNoneSpecified; hidden pages only when includeHidden.
        /// </summary>
        public static List<TabInfo> GetPortalTabs(int portalId, int excludeTabId, bool includeNoneSpecified, bool includeHidden)
        {
            var tabs = new List<TabInfo>();
            if (includeNoneSpecified)
            {
                tabs.Add(new TabInfo { TabID = -1, TabName = "<None Specified>" });
            }
            tabs.AddRange(DataContext.Instance().GetRepository<TabInfo>()
                .Find("WHERE PortalID = @0 AND IsDeleted = 0 AND TabID <> @1 ORDER BY TabID", portalId, excludeTabId)
                .Where(t => includeHidden || t.IsVisible));
            return tabs;
        }

        internal static TabInfo GetTab(int tabId)
        {
            return DataContext.Instance().GetRepository<TabInfo>().GetById(tabId);
        }
    }
}
