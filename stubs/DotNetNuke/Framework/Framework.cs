// Stand-in for DotNetNuke: DotNetNuke.Framework (ServiceLocator, PageBase), only the members the module calls.
using System;
using DotNetNuke.Entities.Portals;

namespace DotNetNuke.Framework
{
    /// <summary>
    /// One shared TSelf instance, created on first use; derived classes need not override anything.
    /// </summary>
    public abstract class ServiceLocator<TContract, TSelf> where TSelf : class, new()
    {
        private static readonly Lazy<TContract> _instance = new Lazy<TContract>(() => (TContract)(object)new TSelf());

        public static TContract Instance => _instance.Value;
    }

    public class PageBase : System.Web.UI.Page
    {
        public PortalSettings PortalSettings => PortalController.Instance.GetCurrentPortalSettings();
    }
}
