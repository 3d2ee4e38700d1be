// Stand-in for DotNetNuke: the MVC module controller base, only the members the module calls.
using System;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.UI;
using System.Web.UI.WebControls;
using DotNetNuke.Common;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Modules.Actions;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Users;
using DotNetNuke.Services.Localization;
using DotNetNuke.UI.Modules;

namespace DotNetNuke.Web.Mvc.Framework.Controllers
{
    public interface IDnnController
    {
        ControllerContext ControllerContext { get; }

        ModuleInstanceContext ModuleContext { get; }
    }

    public class DnnController : Controller, IDnnController
    {
        private ModuleInstanceContext _moduleContext;
        private Page _dnnPage;

        public DnnController()
        {
            ModuleActions = new ModuleActionCollection();
        }

        /// <summary>
        /// The module instance the request names; built on first use when Initialize has not run.
        /// </summary>
        public ModuleInstanceContext ModuleContext
        {
            get
            {
                if (_moduleContext == null)
                {
                    HttpContextBase http = ControllerContext?.HttpContext;
                    if (http == null && System.Web.HttpContext.Current != null)
                    {
                        http = new HttpContextWrapper(System.Web.HttpContext.Current);
                    }
                    _moduleContext = CreateModuleContext(http);
                }
                return _moduleContext;
            }
        }

        public ModuleInfo ActiveModule => ModuleContext.Configuration;

        public PortalSettings PortalSettings => ModuleContext.PortalSettings;

        public new UserInfo User => UserController.Instance.GetCurrentUserInfo();

        /// <summary>
        /// "~/DesktopModules/MVC/{folder}/App_LocalResources/{controller}.resx".
        /// </summary>
        public string LocalResourceFile => GetLocalResourceFile(ModuleContext, ControllerContext?.RouteData?.Values["controller"] as string ?? GetType().Name.Replace("Controller", ""));

        /// <summary>
        /// A page object for code that registers controls and scripts; it has no page life cycle. Its
        /// "ClientResourceIncludes" holder takes the page's CSS and script includes.
        /// </summary>
        public Page DnnPage
        {
            get
            {
                if (_dnnPage == null)
                {
                    _dnnPage = new Page();
                    _dnnPage.Controls.Add(new PlaceHolder { ID = "ClientResourceIncludes" });
                }
                return _dnnPage;
            }
        }

        /// <summary>
        /// The includes the action bound are written after its view, where DNN's page would carry them in its head.
        /// </summary>
        protected override void OnResultExecuted(ResultExecutedContext filterContext)
        {
            base.OnResultExecuted(filterContext);
            if (_dnnPage != null && filterContext.Result is ViewResultBase)
            {
                foreach (Control include in _dnnPage.FindControl("ClientResourceIncludes").Controls)
                {
                    include.RenderControl(new HtmlTextWriter(filterContext.HttpContext.Response.Output));
                }
            }
        }

        public ModuleActionCollection ModuleActions { get; set; }

        /// <summary>
        /// Back to the page that holds the module.
        /// </summary>
        public ActionResult RedirectToDefaultRoute()
        {
            return Redirect(Globals.NavigateURL(ModuleContext.TabId));
        }

        protected override void Initialize(RequestContext requestContext)
        {
            base.Initialize(requestContext);
            _moduleContext = CreateModuleContext(requestContext.HttpContext);
        }

        /// <summary>
        /// The module from the "moduleid"/"tabid" query values or the ModuleId/TabId headers, with the current
        /// portal settings.
        /// </summary>
        internal static ModuleInstanceContext CreateModuleContext(HttpContextBase http)
        {
            var context = new ModuleInstanceContext { PortalSettings = PortalController.Instance.GetCurrentPortalSettings() };
            int moduleId = ReadId(http, "moduleid");
            if (moduleId > 0)
            {
                context.Configuration = ModuleController.Instance.GetModule(moduleId, ReadId(http, "tabid"), false);
            }
            return context;
        }

        internal static string GetLocalResourceFile(ModuleInstanceContext moduleContext, string controllerName)
        {
            string folder = moduleContext.Configuration?.DesktopModule?.FolderName;
            return $"~/DesktopModules/MVC/{folder}/{Localization.LocalResourceDirectory}/{controllerName}.resx";
        }

        private static int ReadId(HttpContextBase http, string name)
        {
            if (http == null)
            {
                return -1;
            }
            string value = http.Request.QueryString[name] ?? http.Request.Headers[name];
            int id;
            return int.TryParse(value, out id) ? id : -1;
        }
    }
}
