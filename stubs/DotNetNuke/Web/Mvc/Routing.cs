// Stand-in for DotNetNuke: MVC route registration for modules, only the members the module calls.
using System.Web.Mvc;
using System.Web.Routing;

namespace DotNetNuke.Web.Mvc.Routing
{
    public interface IMvcRouteMapper
    {
        void RegisterRoutes(IMapRoute mapRouteManager);
    }

    public interface IMapRoute
    {
        Route MapRoute(string moduleFolderName, string routeName, string url, string[] namespaces);
    }

    /// <summary>
    /// Maps module routes under "DesktopModules/MVC/{folder}/" into a route collection.
    /// </summary>
    public class MvcMapRoute : IMapRoute
    {
        /// <summary>
        /// The DataTokens key holding the module's folder name, read by the view engine.
        /// </summary>
        public const string FolderDataToken = "ModuleFolderName";

        private readonly RouteCollection _routes;

        public MvcMapRoute(RouteCollection routes)
        {
            _routes = routes;
        }

        /// <summary>
        /// Controllers are looked up only in the given namespaces.
        /// </summary>
        public Route MapRoute(string moduleFolderName, string routeName, string url, string[] namespaces)
        {
            var route = new Route("DesktopModules/MVC/" + moduleFolderName + "/" + url, new MvcRouteHandler())
            {
                Defaults = new RouteValueDictionary(),
                Constraints = new RouteValueDictionary(),
                DataTokens = new RouteValueDictionary
                {
                    { "Namespaces", namespaces },
                    { "UseNamespaceFallback", false },
                    { FolderDataToken, moduleFolderName }
                }
            };
            _routes.Add(moduleFolderName + "-" + routeName, route);
            return route;
        }
    }
}
