// Stand-in for DotNetNuke: the skin object base control, only the members the licence library calls.
using System.Web.UI;
using DotNetNuke.Entities.Portals;

namespace DotNetNuke.UI.Skins
{
    public class NavObjectBase : UserControl
    {
        public PortalSettings PortalSettings => PortalController.Instance.GetCurrentPortalSettings();
    }
}
