/*
 * Builds URLs for an MVC module's pages and service endpoints, plus the module's resolved folder
 * path and the validation-script language file to load. Each Action and Api overload turns its
 * arguments into a RouteValueDictionary and passes it to a private builder. That builder fills in
 * controller, action, Language, moduleid and tabid, then hands the dictionary to a second builder
 * that forms the final URL through ToUrl. Which constructor was used decides whether a missing
 * controller name comes from the controller's context or from the view's.
 */
using ClientDependency.Core;
using DotNetNuke.Common;
using DotNetNuke.UI.Modules;
using DotNetNuke.Web.Mvc.Framework.Controllers;
using DotNetNuke.Web.Mvc.Helpers;
using System;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

namespace NorteNor.FormBuilder
{
    public class ModuleUrlHelper : DnnUrlHelper
    {
        /// <summary>
        /// Set only by the RequestContext constructor; the ViewContext constructors leave it null,
        /// which the URL builders handle with `?.`.
        /// </summary>
        private readonly IDnnController _controller;
        /// <summary>
        /// Set only by the ViewContext constructors, so it is null when the helper was made for a
        /// controller.
        /// </summary>
        private readonly ViewContext _viewContext;
        private readonly HttpContextBase HttpContext;
        /// <summary>
        /// Uses the application-wide route table, so views need only pass their ViewContext.
        /// </summary>
        public ModuleUrlHelper(ViewContext viewContext) : this(viewContext, RouteTable.Routes)
        {
        }

        /// <summary>
        /// Comma-separated names passed to ToUrl together with every route dictionary this helper
        /// builds.
        /// </summary>
        private const string ExcludedQueryStringParams = "action,controller,mid,mtitle";
        private string _ModulePath = string.Empty;

        public ModuleUrlHelper(RequestContext requestContext, IDnnController controller) : base(requestContext, controller)
        {
            this.HttpContext = requestContext.HttpContext;
            this._controller = controller;
        }

        public ModuleUrlHelper(ViewContext viewContext, RouteCollection routeCollection) : base(viewContext, routeCollection)
        {
            this.HttpContext = viewContext.HttpContext;
            this._viewContext = viewContext;

        }

        public T GetValue<T>(string Name, T errorReturn, bool IsLostHTML = true) => HttpContext.Request.GetValue<T>(Name, errorReturn, IsLostHTML);
        public string GetValue(string Name, string errorReturn, bool IsLostHTML = true) => HttpContext.Request.GetValue(Name, errorReturn, IsLostHTML);
        /// <summary>
        /// The "language" request value wins; otherwise OrThis picks between the active tab's
        /// culture code and the portal's default language.
        /// </summary>
        public string Language => GetValue("language", ModuleContext.PortalSettings.ActiveTab.CultureCode.OrThis(ModuleContext.PortalSettings.DefaultLanguage), true);


        public string ModulePath
        {
            get
            {
                // Resolved once per helper and cached. The whitespace check means an empty result
                // is resolved again on the next read.
                if (string.IsNullOrWhiteSpace(_ModulePath))
                    _ModulePath = this.HttpContext.ResolveUrl("~/DesktopModules/MVC/" + ModuleContext.Configuration.DesktopModule.FolderName + "/");

                return _ModulePath;
            }
        }

        public string NavigateURL(params string[] additionalParameters) => DotNetNuke.Common.Globals.NavigateURL("", additionalParameters);

        public string NavigateURL(int tabID, string controlKey, params string[] additionalParameters) => DotNetNuke.Common.Globals.NavigateURL(tabID, controlKey, additionalParameters);
        public string Logoff() => DotNetNuke.Common.Globals.NavigateURL("Logoff");

        #region ActionApi
        /// <summary>
        /// The parameterless overload produces no URL and returns an empty string.
        /// </summary>
        public override string Action() => "";

        public override string Action(string actionName) => GenerateUrl(actionName, null, new RouteValueDictionary());

        public override string Action(string actionName, RouteValueDictionary routeValues) => GenerateUrl(actionName, null, routeValues);

        public override string Action(string actionName, object routeValues) => GenerateUrl(actionName, null, DotNetNuke.Web.Mvc.Common.TypeHelper.ObjectToDictionary(routeValues));

        public override string Action(string actionName, string controllerName) => GenerateUrl(actionName, controllerName, new RouteValueDictionary());

        public override string Action(string actionName, string controllerName, RouteValueDictionary routeValues) => GenerateUrl(actionName, controllerName, routeValues);

        public override string Action(string actionName, string controllerName, object routeValues) => GenerateUrl(actionName, controllerName, DotNetNuke.Web.Mvc.Common.TypeHelper.ObjectToDictionary(routeValues));

        /// <summary>
        /// Writes into the caller's dictionary, so values passed in are changed. Language, moduleid
        /// and tabid given by the caller are kept. Missing ids come from the module settings
        /// BindModuleId and BindTabId, falling back to the current module and tab.
        /// </summary>
        private string GenerateUrl(string actionName, string controllerName, RouteValueDictionary routeValues)
        {
            // A null controllerName is taken from the controller's context, or with the ViewContext
            // constructors (no controller) from the view's.
            routeValues["controller"] = controllerName ?? (_controller?.ControllerContext ?? _viewContext)?.RouteData.Values["controller"];
            routeValues["action"] = actionName;

            if (!routeValues.ContainsKey("Language"))
                routeValues["Language"] = Language;

            if (!routeValues.ContainsKey("moduleid"))
                routeValues["moduleid"] = ModuleContext.Settings.GetValue("BindModuleId", ModuleContext.ModuleId);

            if (!routeValues.ContainsKey("tabid"))
                routeValues["tabid"] = ModuleContext.Settings.GetValue("BindTabId", ModuleContext.TabId);

            return GenerateUrl(routeValues, ModuleContext);
        }

        public string GenerateUrl(RouteValueDictionary routeValues, ModuleInstanceContext moduleContext)
        {
            // With ModulePath "/DesktopModules/MVC/Forms/", controller "Form" and action "List",
            // the base is "/DesktopModules/MVC/Forms/Form/List/" before ToUrl adds the remaining
            // route values.
            return (Content($"{ModulePath}{routeValues["controller"]}/{routeValues["action"]}/") ?? "").ToUrl(routeValues, ExcludedQueryStringParams);
        }

        /// <summary>
        /// 管理中心
        /// </summary>
        public string ManagerUrl(string actionName, string controllerName, object routeValues = null)
        {
            // A RouteValueDictionary indexer returns null for a missing key, so absent mid and
            // mtitle fall back to 0 and "".
            var routes = DotNetNuke.Web.Mvc.Common.TypeHelper.ObjectToDictionary(routeValues);
            // With mid 5 and mtitle "Forms", this encodes "5|Forms|" followed by the target page
            // URL. mid and mtitle also go into that Action call but are among the excluded names.
            string mref = $"{routes["mid"] ?? 0}|{routes["mtitle"] ?? ""}|{this.Action(actionName, controllerName, routes)}".UrlEncode();
            // The encoded reference rides in the fragment after "#ref=" on the Admin/Index URL, so
            // it is not sent to the server.
            return this.Action("Index", "Admin") + "#ref=" + mref;
        }



        public string Api(string actionName) => ApiUrl(actionName, null, new RouteValueDictionary());

        public string Api(string actionName, RouteValueDictionary routeValues) => ApiUrl(actionName, null, routeValues);

        public string Api(string actionName, object routeValues) => ApiUrl(actionName, null, DotNetNuke.Web.Mvc.Common.TypeHelper.ObjectToDictionary(routeValues));

        public string Api(string actionName, string controllerName) => ApiUrl(actionName, controllerName, new RouteValueDictionary());

        public string Api(string actionName, string controllerName, RouteValueDictionary routeValues) => ApiUrl(actionName, controllerName, routeValues);

        public string Api(string actionName, string controllerName, object routeValues) => ApiUrl(actionName, controllerName, DotNetNuke.Web.Mvc.Common.TypeHelper.ObjectToDictionary(routeValues));

        /// <summary>
        /// Works the same way as the page URL builder, but missing ids are read from the
        /// Setting_ModuleId and Setting_TabId module settings.
        /// </summary>
        private string ApiUrl(string actionName, string controllerName, RouteValueDictionary routeValues)
        {
            routeValues["controller"] = controllerName ?? (_controller?.ControllerContext ?? _viewContext)?.RouteData.Values["controller"];
            routeValues["action"] = actionName;

            if (!routeValues.ContainsKey("Language"))
                routeValues["Language"] = Language;

            if (!routeValues.ContainsKey("moduleid"))
                routeValues["moduleid"] = ModuleContext.Settings.GetValue("Setting_ModuleId", ModuleContext.ModuleId);

            if (!routeValues.ContainsKey("tabid"))
                routeValues["tabid"] = ModuleContext.Settings.GetValue("Setting_TabId", ModuleContext.TabId);

            return ApiUrl(routeValues, ModuleContext);
        }

        private string ApiUrl(RouteValueDictionary routeValues, ModuleInstanceContext moduleContext)
        {
            // Service URLs are absolute, built from the portal alias with a scheme added, and use
            // the fixed NorteNor_FormBuilder folder instead of ModulePath.
            return (Content($"{Globals.AddHTTP(ModuleContext.PortalAlias.HTTPAlias)}/DesktopModules/NorteNor_FormBuilder/Api/{routeValues["controller"]}/{routeValues["action"]}/") ?? "")
                        .ToUrl(routeValues, ExcludedQueryStringParams);
        }


        #endregion



        /// <summary>
        /// 验证语言包
        /// </summary>
        public string ValidationLangJS()
        {
            // The English file is the default and is returned unchanged when Language is exactly
            // "en-us".
            var scriptUrl = $"{ModulePath}Resources/plugins/validation/languages/jquery.validationEngine-en.js";
            if (Language != "en-us")
            {
                string languageScript = $"{ModulePath}Resources/plugins/validation/languages/jquery.validationEngine-{Language}.js";
                // For "zh-CN" this first checks for jquery.validationEngine-zh-CN.js on disk.
                if (System.IO.File.Exists(HttpContext.Server.MapPath(languageScript)))
                {
                    scriptUrl = languageScript;
                }
                else if (Language.IndexOf("-") >= 0)
                {
                    // If that file is missing, the part before the first hyphen is tried, e.g.
                    // "zh", and the English file is kept if neither exists.
                    var lang = Language.Remove(Language.IndexOf("-"));
                    languageScript = $"{ModulePath}Resources/plugins/validation/languages/jquery.validationEngine-{lang}.js";
                    if (System.IO.File.Exists(HttpContext.Server.MapPath(languageScript)))
                    {
                        scriptUrl = languageScript;
                    }
                }
            }

            return scriptUrl;
        }
    }
}
