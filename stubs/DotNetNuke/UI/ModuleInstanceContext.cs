// Stand-in for DotNetNuke: the context of one module instance on a page, only the members the module calls.
using System.Collections;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Portals;

namespace DotNetNuke.UI.Modules
{
    public class ModuleInstanceContext
    {
        /// <summary>
        /// The module instance; null when the request names none.
        /// </summary>
        public ModuleInfo Configuration { get; set; }

        public PortalSettings PortalSettings { get; set; }

        public int ModuleId => Configuration?.ModuleID ?? -1;

        public int TabId => Configuration?.TabID ?? -1;

        public int PortalId => Configuration?.PortalID ?? PortalSettings?.PortalId ?? -1;

        public Hashtable Settings => Configuration?.ModuleSettings;

        public PortalAliasInfo PortalAlias => PortalSettings?.PortalAlias;
    }
}
