/*
 * Builds the HTML for a form module from stored form configuration and renders it through a view
 * template. ConvertHTML must run first, because it sets ModuleContext and InputSettings and may
 * add the reCAPTCHA script to Resources. LoadResources and the URL builders read all three of
 * these afterwards. The stored form markup is parsed with HtmlAgilityPack. The form container gets
 * its submit action URL, hidden URL and token fields and a license notice. The URL helpers fill in
 * controller, action, language, module and tab route values before building module-relative links.
 */
using NorteNor.Modules.ModuleAnalyzing;
using System;
using System.Collections;
using System.Collections.Generic;
using DotNetNuke.Entities.Modules;
using HtmlAgilityPack;
using System.IO;
using NorteNor.Modules.LicenseMVC;
using System.Web.Routing;
using System.Web.UI;
using DotNetNuke.Framework;
using NorteNor.FormBuilder.Controller;

namespace NorteNor.FormBuilder
{
    using DotNetNuke.Common.Utilities;
    using DotNetNuke.Security;
    using DotNetNuke.Security.Permissions;
    using DotNetNuke.Web.Mvc.Common;

    public class ServiceAnalyzing : iAnalyzing
    {
        #region "Contructors"

        /// <summary>
        /// Assigned to ModuleContext.BaseModuleName before the license check.
        /// </summary>
        public string ModuleName => "NorteNor.FormBuilder";
      
        public ModuleBase ModuleContext { get; set; }
        public Hashtable InputSettings { get; set; }

        public string ConvertHTML(ModuleInfo modInfo,Hashtable Settings, PortalModuleBase Context)
        {
            ModuleContext = CreateModuleControl(modInfo, Settings, Context);
            InputSettings = Settings;



            var output = new AnalyzingUIOutput();
            // Editing needs a logged-in user (UserID above 0) plus module edit access.
            output.HasEdit = Context.UserInfo.UserID > 0 && ModulePermissionController.HasModuleAccess(SecurityAccessLevel.Edit, "EDIT", Context.ModuleConfiguration);

            // A missing or non-positive BindFormId skips all form loading, and the template still
            // renders with an otherwise empty output.
            int formId = output.FormId = InputSettings.GetValue<int>("BindFormId", 0);
            if (formId > 0)
            {
                var formItem = output.FormItem = ServiceLocator<IFormRepository, FormRepository>.Instance.Get(Context.PortalId, formId);
                if (formItem!=null && formItem.Id>0)
                {
                    var configs = output.Configs = ServiceLocator<IFormConfigRepository, FormConfigRepository>.Instance.GetDictsByFormId(Context.PortalId, formId);
                    var settings = output.Settings = ServiceLocator<IFormConfigRepository, FormConfigRepository>.Instance.GetSettingByFormId(Context.PortalId, formId);
                    output.GoogleRecaptcha_Enable = settings.GetValue<bool>("GoogleRecaptcha_Enable", false);
                    output.GoogleRecaptcha_SiteKey = settings.GetValue<string>("GoogleRecaptcha_SiteKey", "");
                    // mid and mtitle are consumed by ManagerUrl to build the admin fragment and
                    // are excluded from the generated query string.
                    output.ManagerUrl_FormDesign = this.ManagerUrl("Design", "Form", new { id = formItem.Id, mid = 101, mtitle = string.Format("Form: {0}", formItem.Name) });
                    output.ManagerUrl_HistoryRecordIndex = this.ManagerUrl("Index", "HistoryRecord", new { id = formItem.Id, mid = 2, mtitle = "Records" });

                    string FormHTML = configs.GetValue<string>("FormHTML", "");
                    if (!FormHTML.IsNullOrWhiteSpace())
                    {
                        var doc = new HtmlDocument();
                        doc.LoadHtml(FormHTML);
                        HtmlNode htmlNode = doc.DocumentNode;
                        // The container is looked up by id, e.g. form 7 needs a div with id
                        // "FormBuilder-7"; if it is absent, the HTML is output unaltered.
                        HtmlNode node = htmlNode?.SelectSingleNode($"//div[@id='FormBuilder-{formId}']");
                        if (node is HtmlNode && !node.Id.IsNullOrWhiteSpace())
                        {
                            node.SetAttributeValue("action", Action("SubmitForm", "FormBuilder", new { FormId = formItem.Id }));

                            var others = HtmlNode.CreateNode("<div class=\"form-others\"></div>");
                            // Hidden fields carry the current and referring URLs, HTML-encoded for
                            // the attribute and suffixed with the form id so several forms on one
                            // page keep distinct names.
                            others.AppendChild(HtmlNode.CreateNode($"<input type=\"hidden\" id=\"FormUrl{formId}\" name=\"FormUrl{formId}\" value=\"{System.Net.WebUtility.HtmlEncode($"{Context.Request.GetFullUrl()}")}\" />"));
                            others.AppendChild(HtmlNode.CreateNode($"<input type=\"hidden\" id=\"ReferringUrl{formId}\" name=\"ReferringUrl{formId}\" value=\"{System.Net.WebUtility.HtmlEncode($"{Context.Request.GetUrlReferrer()}")}\" />"));

                            if (settings.GetValue<bool>("GoogleRecaptcha_Enable", false))
                            {
                                // The reCAPTCHA API is queued as an async vendor resource with the
                                // site key and the module language in its query. Its hidden field
                                // starts without a value.
                                Resources.Add(new VendorResource("google.recaptcha", "https://www.google.com/recaptcha/api.js?render=" + settings.GetValue<string>("GoogleRecaptcha_SiteKey", "") + "&hl=" + ModuleContext.Language, "js", true));
                                var encoded = HtmlNode.CreateNode($"<input type=\"hidden\" id=\"GoogleRecaptcha_Encoded{formId}\" name=\"GoogleRecaptcha_Encoded{formId}\" />");
                                others.AppendChild(encoded);
                            }

                            //防止表单重复提交验证
                            var FormValidateForgery = new FormValidateForgery(Context.Request.RequestContext.HttpContext);
                            // The token from CreateToken(formId) is encrypted with the per-form
                            // key "FormValidate{formId}" and placed in a hidden field; the code's
                            // own comment describes it as guarding against repeat submission.
                            var encodedFormValidateForgery = HtmlNode.CreateNode($"<input type=\"hidden\" id=\"FormValidate_Encoded{formId}\" name=\"FormValidate_Encoded{formId}\" value=\"{UrlUtils.EncryptParameter(FormValidateForgery.CreateToken(formId).ToString(), $"FormValidate{formId}")}\" />");
                            others.AppendChild(encodedFormValidateForgery);

                            node.AppendChild(others);

                            //获取ligcense 可能会操作HTML
                            string LicenseMessage = string.Empty;
                            // Runs after the form fields are added, so an unauthorized result can
                            // still empty the form pages area.
                            bool isAuthorized = LoadLicense(ref LicenseMessage);
                            if (!LicenseMessage.IsNullOrWhiteSpace())
                            {
                                node.AppendChild(HtmlNode.CreateNode(LicenseMessage));
                            }
                            if (!isAuthorized)
                            {
                                // The XPath starts with "//", so it searches the whole document
                                // for the first div whose class is exactly "form-pages-main", not
                                // just this form's container.
                                node?.SelectSingleNode($"//div[@class='form-pages-main']").RemoveAll();
                            }
                        }
                        // The whole parsed document is output, not only the form container.
                        output.FormHTML = htmlNode?.OuterHtml;
                    }
                }
            }

            // An empty or missing template path still renders, using an empty template.
            string path = InputSettings.GetValue<string>("TemplateFullPath", "");
            return RenderTemplate(path, output);
        }

        public VendorResourceCollection Resources { get; set; } = new VendorResourceCollection();

        /// <summary>
        /// Collects per-form resources from the form's "Resources" JSON config, all added as
        /// non-async, then appends the module's fixed theme and validation assets. Entries are
        /// added to the shared Resources collection, after any ConvertHTML queued.
        /// </summary>
        public VendorResourceCollection LoadResources(PortalModuleBase Context)
        {
            //绑定动态Resource
            int formId = InputSettings.GetValue<int>("BindFormId", 0);
            if (formId > 0)
            {
                var configs = ServiceLocator<IFormConfigRepository, FormConfigRepository>.Instance.GetDictsByFormId(Context.PortalId, formId);
                string ResourcesJson = configs.GetValue<string>("Resources", "[]");
                // The literal "[]" is skipped without parsing; invalid JSON that yields null
                // becomes an empty list.
                if (!ResourcesJson.IsNullOrWhiteSpace()  && ResourcesJson != "[]")
                {
                    var jsonResults = Json.ToObject<List<ResourceEntity>>(ResourcesJson) ?? new List<ResourceEntity>();
                    foreach (var resource in jsonResults)
                    {
                        Resources.Add(new VendorResource
                        {
                            Name = resource.Name,
                            Resource = resource.Resource,
                            Suffix = resource.Suffix,
                            Async = false
                        });
                    }
                }
            }

            Resources.Add(new VendorResource("from-theme.css", ModuleContext.ModulePath + "Resources/theme/css/from-theme.css", "css", false));
            Resources.Add(new VendorResource("jquery.validationEngine-en.js", ModuleContext.ModulePath + "Resources/plugins/validation/languages/jquery.validationEngine-en.js", "js", false));
            Resources.Add(new VendorResource("jquery.validationEngine2.min.js", ModuleContext.ModulePath + "Resources/plugins/validation/jquery.validationEngine2.min.js", "js", false));
            Resources.Add(new VendorResource("from-theme.js", ModuleContext.ModulePath + "Resources/theme/js/from-theme.js", "js", false));

            return Resources;
        }


        #endregion "Contructors"


        #region PRIVATE FUNCTION

        /// <summary>
        /// 授权
        /// </summary>
        private bool LoadLicense(ref string LicenseMessage)
        {
            // Any exception during setup is swallowed, leaving Authorization as a freshly
            // constructed entity.
            bool isAuthorized = false;
            AuthorizationEntity Authorization = new AuthorizationEntity();
            try
            {
                ModuleContext.BaseModuleName = ModuleName;
                //初始化一次授权
                if (!ModuleContext.SiteSettings.GetValue<bool>("InitAuth", false))
                { //初始化授权
                    ModuleContext.RemoteAuthentication();
                    //记录初始化以后不在初始化授权
                    DotNetNuke.Entities.Portals.PortalController.UpdatePortalSetting(ModuleContext.PortalId, "InitAuth", "true");
                }
                Authorization = ModuleContext.Authorization;
            }
            catch
            {
            }


            // Outcomes are: expired gives false with a purchase notice, edition 0 gives true with
            // a trial notice, and any other edition gives true with no message.
            if (ModuleContext.IsExpiration)
            { //过期
                LicenseMessage = "<div class=\"message-license\"><a target=\"_blank\" href=\"https://www.module-store.example/Store.aspx\">It is overdue for this module! Please purchase a license.</a></div>";
                isAuthorized = false;
            }
            else if (Authorization.ModuleEdition == 0)
            { //试用版本
                LicenseMessage = "<div class=\"message-license\">Trial Version, Powered By <a  target=\"_blank\" href=\"https://www.module-store.example/Store.aspx\">NorteNor</a></div>";
                isAuthorized = true;
            }
            else
            { //授权版本
                isAuthorized = true;
            }
            return isAuthorized;
        }


        /// <summary>
        /// 创建模块Control
        /// </summary>
        /// <returns></returns>
        public ModuleBase CreateModuleControl(ModuleInfo modInfo, Hashtable Settings, PortalModuleBase Context)
        {
            //引入Handle
            string UserControlPath = Context.ResolveUrl("~/DesktopModules/MVC/NorteNor_FormBuilder/_Auth.ascx");
            // When _Auth.ascx does not exist, a bare ModuleBase with no module configuration is
            // returned.
            ModuleBase Module = new ModuleBase();
            if (File.Exists(Context.MapPath(UserControlPath)))
            {
                // The loaded control gets the ID "_Auth" and the given module info.
                Module = (ModuleBase)(Context.Parent.Page.LoadControl(UserControlPath));
                Module.ID = System.IO.Path.GetFileNameWithoutExtension(UserControlPath);
                Module.ModuleConfiguration = modInfo;
            }
            return Module;
        }


        public string RenderTemplate(string TemplatePath, object model)
        {
            // Falls back to rendering an empty template string when the path is empty or the file
            // does not exist.
            var Template = "";
            if (!string.IsNullOrEmpty(TemplatePath))
            {
                FileInfo fileInfo = new FileInfo(TemplatePath);
                if (fileInfo.Exists)
                {
                    Template = fileInfo.ReadAllText();
                }
            }
            return ServiceLocator<IViewTemplate, ViewTemplate>.Instance.RenderForSource(Template, model);
        }

        /// <summary>
        /// 生成链接并自动增加ControllerPath 
        /// </summary>
        /// <param name="actionName"></param>
        /// <returns></returns>
        public string Action(string actionName, string controllerName)
        {
            // All Action overloads end in the same GenerateUrl, and anonymous objects are first
            // turned into a RouteValueDictionary.
            return GenerateUrl(actionName, controllerName, new RouteValueDictionary());
        }

        public string Action(string actionName, string controllerName, RouteValueDictionary routeValues)
        {
            return GenerateUrl(actionName, controllerName, routeValues);
        }

        public string Action(string actionName, string controllerName, object routeValues)
        {
            return GenerateUrl(actionName,controllerName, TypeHelper.ObjectToDictionary(routeValues));
        }

        private string GenerateUrl(string actionName, string controllerName,RouteValueDictionary routeValues)
        {
            // A null controller name falls back to the request's "controller" query value.
            routeValues["controller"] = controllerName ?? ModuleContext.Request.QueryString["controller"];
            routeValues["action"] = actionName;
            // Language, moduleid and tabid are filled only when the caller did not supply them.
            // The BindModuleId and BindTabId settings take precedence over the module's own ids.
            if (!routeValues.ContainsKey("Language"))
            {
                routeValues["Language"] = ModuleContext.Language;
            }
            if (!routeValues.ContainsKey("moduleid"))
            {
                routeValues["moduleid"] = ModuleContext.Settings.GetValue<int>("BindModuleId", ModuleContext.ModuleId);
            }
            if (routeValues.ContainsKey("tabid") == false)
            {
                routeValues["tabid"] = ModuleContext.Settings.GetValue<int>("BindTabId", ModuleContext.TabId);
            }
            return GenerateUrl(routeValues);
        }

        public string GenerateUrl(RouteValueDictionary routeValues)
        {
            // The base is ModulePath plus "controller/action/", e.g. ".../Form/Design/". The
            // remaining route values, minus the excluded names, go to ToUrl.
            return $"{ModuleContext.ModulePath}{routeValues["controller"]}/{routeValues["action"]}/".ToUrl(routeValues, ExcludedQueryStringParams);
        }

        /// <summary>
        /// Comma-separated names kept out of generated query strings, since controller and action
        /// are already in the path.
        /// </summary>
        private const string ExcludedQueryStringParams = "action,controller,mid,mtitle";
        public string ManagerUrl(string actionName, string controllerName, object routeValues = null)
        {
            var routeDatas = TypeHelper.ObjectToDictionary(routeValues);
            // RouteValueDictionary returns null for a missing key, so absent mid and mtitle
            // default to 0 and "".
            var mid = routeDatas["mid"] ?? 0;
            var mtitle = routeDatas["mtitle"] ?? "";
            var url = Action(actionName, controllerName, routeDatas);
            // Packs "mid|mtitle|url" into a URL-encoded ref, e.g. "101|Form: Contact|<design
            // url>". It is appended as a "#ref=" fragment to the Admin Index URL.
            string ref_key = HTMLExtensions.UrlEncode($"{mid}|{mtitle}|{url}");
            return @Action("Index", "Admin") + "#ref=" + ref_key;
        }

        #endregion PRIVATE FUNCTION
    }
}
