/*
 * Registers a single {controller}/{action} route for the module, limiting controller lookup to
 * this class's namespace.
 */
using DotNetNuke.Web.Mvc.Routing;

namespace NorteNor.FormBuilder.Controller
{
    public class MvcRouteMapper : IMvcRouteMapper
    {
        public void RegisterRoutes(IMapRoute mapRouteManager)
        {
            mapRouteManager.MapRoute("NorteNor_FormBuilder", "Mail-mvc-default", "{controller}/{action}", new[] { GetType().Namespace });
        }
    }
}
