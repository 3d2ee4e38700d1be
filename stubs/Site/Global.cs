// Stand-in for DotNetNuke: the host application's start (install script, route mappers, view engine), each request's culture and its signed-in user.
using DotNetNuke.Data;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Users;
using DotNetNuke.Web.Api;
using DotNetNuke.Web.Mvc.Framework;
using DotNetNuke.Web.Mvc.Routing;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Web;
using System.Web.Compilation;
using System.Web.Hosting;
using System.Web.Http;
using System.Web.Mvc;
using System.Web.Routing;

namespace DotNetNuke.Site
{
    public class Global : HttpApplication
    {
        protected void Application_Start(object sender, EventArgs e)
        {
            DataContext.EnsureDatabase();
            // DNN runs a module's install script once, when the module is installed.
            if (!DataContext.TableExists("NorteNor_FormBuilder_Form"))
                DataContext.ExecuteScript(File.ReadAllText(HostingEnvironment.MapPath("~/DesktopModules/MVC/NorteNor_FormBuilder/01.00.00.SqlDataProvider")));

            GlobalConfiguration.Configure(config =>
            {
                var serviceRoutes = new ServiceMapRoute(config);
                foreach (var mapper in CreateAll<IServiceRouteMapper>())
                    mapper.RegisterRoutes(serviceRoutes);
            });
            var mvcRoutes = new MvcMapRoute(RouteTable.Routes);
            foreach (var mapper in CreateAll<IMvcRouteMapper>())
                mapper.RegisterRoutes(mvcRoutes);

            ViewEngines.Engines.Clear();
            ViewEngines.Engines.Add(new ModuleViewEngine());
        }

        protected void Application_BeginRequest(object sender, EventArgs e)
        {
            SetRequestCulture(HttpContext.Current);
        }

        /// <summary>
        /// As DNN's page does for all it hosts: the request's "language" (query string), else the portal's default
        /// language, becomes the thread's culture and UI culture; an unknown culture name keeps the portal's default.
        /// </summary>
        public static void SetRequestCulture(HttpContext context)
        {
            CultureInfo culture = CultureInfo.GetCultureInfo(PortalController.Instance.GetCurrentPortalSettings().DefaultLanguage);
            try
            {
                if (!string.IsNullOrEmpty(context.Request.QueryString["language"]))
                    culture = CultureInfo.GetCultureInfo(context.Request.QueryString["language"]);
            }
            catch (CultureNotFoundException)
            {
            }
            Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = culture;
        }

        protected void Application_AuthenticateRequest(object sender, EventArgs e)
        {
            var u = UserController.GetCurrentUserInfo();
            if (u.UserID > 0)
            {
                var principal = new GenericPrincipal(new GenericIdentity(u.Username, "Forms"), u.Roles);
                HttpContext.Current.User = principal;
                Thread.CurrentPrincipal = principal;
            }
        }

        /// <summary>
        /// An instance of every concrete class implementing T in the site's assemblies (bin/), as DNN finds route mappers.
        /// Only assemblies referencing T's assembly are looked at: Mono fails on types of others (e.g. System.Web.Helpers' Chart).
        /// </summary>
        static IEnumerable<T> CreateAll<T>()
        {
            string contract = typeof(T).Assembly.GetName().Name;
            foreach (Assembly assembly in BuildManager.GetReferencedAssemblies())
            {
                if (!assembly.GetReferencedAssemblies().Any(a => a.Name == contract))
                    continue;
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    types = ex.Types.Where(t => t != null).ToArray();
                }
                foreach (var type in types.Where(t => typeof(T).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract))
                    yield return (T)Activator.CreateInstance(type);
            }
        }
    }
}
