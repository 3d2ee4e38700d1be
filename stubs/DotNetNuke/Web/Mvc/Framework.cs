// Stand-in for DotNetNuke: the module view page base and the view engine that finds views in module folders.
using System.Collections.Generic;
using System.Globalization;
using System.Web.Mvc;
using System.Web.Routing;
using DotNetNuke.Web.Mvc.Framework.Controllers;
using DotNetNuke.Web.Mvc.Helpers;
using DotNetNuke.Web.Mvc.Routing;

namespace DotNetNuke.Web.Mvc.Framework
{
    public abstract class DnnWebViewPage<TModel> : WebViewPage<TModel>
    {
        public DnnHelper<TModel> Dnn { get; set; }

        public new DnnHtmlHelper<TModel> Html { get; set; }

        /// <summary>
        /// Unlike DNN's DnnWebViewPage, which also sets Url to a DnnUrlHelper, this stub leaves Url
        /// as ASP.NET MVC's own UrlHelper.
        /// </summary>
        public override void InitHelpers()
        {
            base.InitHelpers();
            Html = new DnnHtmlHelper<TModel>(ViewContext, this);
            Dnn = new DnnHelper<TModel>(ViewContext, this, RouteTable.Routes);
        }
    }

    /// <summary>
    /// Finds views at "~/DesktopModules/MVC/{folder}/Views/{controller}/{view}.cshtml" and then
    /// ".../Views/Shared/{view}.cshtml"; the folder comes from the route's DataTokens (or the controller's module).
    /// Names starting with "~" or "/" are taken as paths.
    /// </summary>
    public class ModuleViewEngine : RazorViewEngine
    {
        public ModuleViewEngine()
        {
            ViewLocationFormats = new[] { "~/DesktopModules/MVC/{2}/Views/{1}/{0}.cshtml", "~/DesktopModules/MVC/{2}/Views/Shared/{0}.cshtml" };
            PartialViewLocationFormats = ViewLocationFormats;
            MasterLocationFormats = ViewLocationFormats;
            FileExtensions = new[] { "cshtml" };
        }

        /// <summary>
        /// useCache is ignored here, so each call probes the files again. RazorViewEngine's own
        /// FindView answers repeated lookups from its view location cache.
        /// </summary>
        public override ViewEngineResult FindView(ControllerContext controllerContext, string viewName, string masterName, bool useCache)
        {
            var searched = new List<string>();
            string viewPath = Locate(controllerContext, viewName, searched);
            string masterPath = string.IsNullOrEmpty(masterName) ? string.Empty : Locate(controllerContext, masterName, searched);
            if (viewPath == null || masterPath == null)
            {
                return new ViewEngineResult(searched);
            }
            return new ViewEngineResult(CreateView(controllerContext, viewPath, masterPath), this);
        }

        public override ViewEngineResult FindPartialView(ControllerContext controllerContext, string partialViewName, bool useCache)
        {
            var searched = new List<string>();
            string partialPath = Locate(controllerContext, partialViewName, searched);
            if (partialPath == null)
            {
                return new ViewEngineResult(searched);
            }
            return new ViewEngineResult(CreatePartialView(controllerContext, partialPath), this);
        }

        private string Locate(ControllerContext controllerContext, string name, List<string> searched)
        {
            if (name.StartsWith("~") || name.StartsWith("/"))
            {
                searched.Add(name);
                return FileExists(controllerContext, name) ? name : null;
            }
            string folder = controllerContext.RouteData.DataTokens[MvcMapRoute.FolderDataToken] as string
                ?? (controllerContext.Controller as IDnnController)?.ModuleContext.Configuration?.DesktopModule?.FolderName;
            if (string.IsNullOrEmpty(folder))
            {
                return null;
            }
            string controllerName = controllerContext.RouteData.GetRequiredString("controller");
            foreach (string format in ViewLocationFormats)
            {
                string path = string.Format(CultureInfo.InvariantCulture, format, name, controllerName, folder);
                searched.Add(path);
                if (FileExists(controllerContext, path))
                {
                    return path;
                }
            }
            return null;
        }
    }
}
