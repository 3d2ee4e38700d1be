// Stand-in for DotNetNuke: the module helpers for views (Dnn, Url, Html), only the members the module calls.
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Users;
using DotNetNuke.UI.Modules;
using DotNetNuke.Web.Mvc.Common;
using DotNetNuke.Web.Mvc.Framework.Controllers;
using DotNetNuke.Web.Mvc.Routing;

namespace DotNetNuke.Web.Mvc.Helpers
{
    public class DnnHelper<TModel>
    {
        public DnnHelper(ViewContext viewContext, IViewDataContainer viewDataContainer, RouteCollection routeCollection)
        {
            ViewContext = viewContext;
            // When the controller is not an IDnnController, this stub builds the module context
            // from the request. DNN's DnnHelper throws InvalidOperationException in that case.
            ModuleContext = (viewContext.Controller as IDnnController)?.ModuleContext ?? DnnController.CreateModuleContext(viewContext.HttpContext);
        }

        public ViewContext ViewContext { get; }

        public ModuleInstanceContext ModuleContext { get; }

        public ModuleInfo ActiveModule => ModuleContext.Configuration;

        public UserInfo User => UserController.Instance.GetCurrentUserInfo();

        public string LocalResourceFile => DnnController.GetLocalResourceFile(ModuleContext, ViewContext.RouteData.Values["controller"] as string);
    }

    /// <summary>
    /// Builds module action URLs: "/DesktopModules/MVC/{folder}/{controller}/{action}?moduleid=..&amp;tabid=.." plus the
    /// other route values as query values.
    /// </summary>
    public class DnnUrlHelper
    {
        private readonly RequestContext _requestContext;

        public DnnUrlHelper(RequestContext requestContext, IDnnController controller)
        {
            _requestContext = requestContext;
            ModuleContext = controller.ModuleContext;
        }

        public DnnUrlHelper(ViewContext viewContext, RouteCollection routeCollection)
        {
            _requestContext = viewContext.RequestContext;
            // The route collection argument is ignored. A controller that is not an IDnnController
            // gets a context built from the request, where DNN's helper throws instead.
            ModuleContext = (viewContext.Controller as IDnnController)?.ModuleContext ?? DnnController.CreateModuleContext(viewContext.HttpContext);
        }

        public ModuleInstanceContext ModuleContext { get; }

        public string Content(string contentPath)
        {
            return UrlHelper.GenerateContentUrl(contentPath, _requestContext.HttpContext);
        }

        public virtual string Action()
        {
            return Action(null, null, new RouteValueDictionary());
        }

        public virtual string Action(string actionName)
        {
            return Action(actionName, null, new RouteValueDictionary());
        }

        public virtual string Action(string actionName, RouteValueDictionary routeValues)
        {
            return Action(actionName, null, routeValues);
        }

        public virtual string Action(string actionName, object routeValues)
        {
            return Action(actionName, null, TypeHelper.ObjectToDictionary(routeValues));
        }

        public virtual string Action(string actionName, string controllerName)
        {
            return Action(actionName, controllerName, new RouteValueDictionary());
        }

        public virtual string Action(string actionName, string controllerName, object routeValues)
        {
            return Action(actionName, controllerName, TypeHelper.ObjectToDictionary(routeValues));
        }

        /// <summary>
        /// A missing action or controller name is taken from the current request's route.
        /// </summary>
        public virtual string Action(string actionName, string controllerName, RouteValueDictionary routeValues)
        {
            RouteData routeData = _requestContext.RouteData;
            actionName = actionName ?? routeData.Values["action"] as string;
            controllerName = controllerName ?? routeData.Values["controller"] as string;
            string folder = ModuleContext.Configuration?.DesktopModule?.FolderName ?? routeData.DataTokens[MvcMapRoute.FolderDataToken] as string;

            var query = new List<string>();
            var values = new RouteValueDictionary(routeValues ?? new RouteValueDictionary());
            if (!values.ContainsKey("moduleid"))
            {
                query.Add("moduleid=" + ModuleContext.ModuleId);
            }
            if (!values.ContainsKey("tabid"))
            {
                query.Add("tabid=" + ModuleContext.TabId);
            }
            foreach (var value in values)
            {
                if (!string.Equals(value.Key, "controller", StringComparison.OrdinalIgnoreCase) && !string.Equals(value.Key, "action", StringComparison.OrdinalIgnoreCase))
                {
                    query.Add(HttpUtility.UrlEncode(value.Key) + "=" + HttpUtility.UrlEncode(Convert.ToString(value.Value)));
                }
            }
            return Content($"~/DesktopModules/MVC/{folder}/{controllerName}/{actionName}") + "?" + string.Join("&", query);
        }
    }

    /// <summary>
    /// The view's Html helper; Partial is an instance member so it resolves without System.Web.Mvc.Html.
    /// </summary>
    public class DnnHtmlHelper<TModel> : HtmlHelper<TModel>
    {
        public DnnHtmlHelper(ViewContext viewContext, IViewDataContainer viewDataContainer) : base(viewContext, viewDataContainer)
        {
        }

        public MvcHtmlString Partial(string partialViewName, object model, ViewDataDictionary viewData)
        {
            return System.Web.Mvc.Html.PartialExtensions.Partial(this, partialViewName, model, viewData);
        }
    }
}
