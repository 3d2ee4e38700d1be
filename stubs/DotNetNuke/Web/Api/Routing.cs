// Stand-in for DotNetNuke: Web API route registration for modules, only the members the module calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Routing;

namespace DotNetNuke.Web.Api
{
    public interface IServiceRouteMapper
    {
        void RegisterRoutes(IMapRoute mapRouteManager);
    }

    public interface IMapRoute
    {
        IHttpRoute MapHttpRoute(string moduleFolderName, string routeName, string url, string[] namespaces);
    }

    /// <summary>
    /// Maps module services under "DesktopModules/{folder}/API/" into a Web API configuration.
    /// </summary>
    public class ServiceMapRoute : IMapRoute
    {
        private readonly HttpConfiguration _config;

        public ServiceMapRoute(HttpConfiguration config)
        {
            _config = config;
        }

        /// <summary>
        /// The route matches only controllers of the given namespaces (also kept in DataTokens["Namespaces"]).
        /// </summary>
        public IHttpRoute MapHttpRoute(string moduleFolderName, string routeName, string url, string[] namespaces)
        {
            // This stub maps a single route under DesktopModules/{folder}/API/, without the
            // portal-alias prefixed variants that DotNetNuke also registers for each route.
            IHttpRoute route = _config.Routes.CreateRoute(
                "DesktopModules/" + moduleFolderName + "/API/" + url,
                new Dictionary<string, object>(),
                new Dictionary<string, object> { { "controller", new NamespaceConstraint(_config, namespaces) } },
                new Dictionary<string, object> { { "Namespaces", namespaces } },
                null);
            _config.Routes.Add(moduleFolderName + "-" + routeName, route);
            return route;
        }

        private class NamespaceConstraint : IHttpRouteConstraint
        {
            private readonly HttpConfiguration _config;
            private readonly string[] _namespaces;
            private HashSet<string> _controllerNames;

            public NamespaceConstraint(HttpConfiguration config, string[] namespaces)
            {
                _config = config;
                _namespaces = namespaces;
            }

            public bool Match(HttpRequestMessage request, IHttpRoute route, string parameterName, IDictionary<string, object> values, HttpRouteDirection routeDirection)
            {
                if (_controllerNames == null)
                {
                    _controllerNames = new HashSet<string>(
                        _config.Services.GetHttpControllerTypeResolver().GetControllerTypes(_config.Services.GetAssembliesResolver())
                            .Where(t => _namespaces.Contains(t.Namespace) && t.Name.EndsWith("Controller"))
                            .Select(t => t.Name.Substring(0, t.Name.Length - "Controller".Length)),
                        StringComparer.OrdinalIgnoreCase);
                }
                object controller;
                return values.TryGetValue(parameterName, out controller) && _controllerNames.Contains(Convert.ToString(controller));
            }
        }
    }
}
