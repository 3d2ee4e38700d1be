/*
 * Serves as the base class for the module's MVC controllers, giving them module and portal
 * context, JSON-style result objects, localization and shared folders, settings and client
 * resources. On construction it prepares the global Mapster config and subscribes an email handler
 * and an API-post handler to form-submit messages on a per-request messenger hub. Initialize must
 * run before DnnUrl, ModulePath or the GLang methods are used, because it sets the URL helper and
 * the module resource file path. Several properties cache what they load per controller instance.
 * The Bind methods mark each resource name in HttpContext.Items so that a name is included only
 * once per request.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.UI;
using DotNetNuke.ComponentModel;
using DotNetNuke.Entities.Content;
using DotNetNuke.Entities.Host;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Framework;
using DotNetNuke.Instrumentation;
using DotNetNuke.Security;
using DotNetNuke.Security.Permissions;
using DotNetNuke.Services.FileSystem;
using DotNetNuke.Services.Localization;
using DotNetNuke.Web.Client.ClientResourceManagement;
using DotNetNuke.Web.Mvc.Framework.Controllers;
using NorteNor.FormBuilder.EventBus;
using NorteNor.Modules.LicenseMVC;
using Mapster;
using Newtonsoft.Json;

namespace NorteNor.FormBuilder
{
    public class MvcControllerBase : AuthorizationControllerBase
    {
        public MvcControllerBase()
        {
            // The Mapster config is global to the app domain. It scans this assembly only while no
            // rule has a source type whose full name starts with "NorteNor.FormBuilder". If that
            // namespace is renamed, the scan runs again on every construction.
            if (TypeAdapterConfig.GlobalSettings.RuleMap == null ||
                TypeAdapterConfig.GlobalSettings.RuleMap.Count <= 0 ||
                !TypeAdapterConfig.GlobalSettings.RuleMap.Where(x => x.Key.Source.FullName.StartsWith("NorteNor.FormBuilder")).Any())
            {
                // Scans this controller's assembly for Mapster mapping rules and registers them in
                // the global settings.
                TypeAdapterConfig.GlobalSettings.Scan(this.GetType().Assembly);
            }

            // The container is static and shared across the app domain, so this registration and
            // the two subscriptions below run again on every controller construction. The static
            // field is initialized before any constructor body runs, even though it is declared
            // below.
            container
                .Register<ITinyMessengerHub, TinyMessengerHub>().AsPerRequestSingleton();

            //Send email
            container.Resolve<ITinyMessengerHub>()
                .Subscribe<SubmitFormTinyMessageArgs>(async Args =>
                {
                    // Both subscribers listen to the same message type, so one published
                    // SubmitFormTinyMessageArgs starts both the mail handler and the post handler.
                    await new SendMailHandler().HandleAsync(Args).ConfigureAwait(false);
                });

            //Post to api
            container.Resolve<ITinyMessengerHub>()
                .Subscribe<SubmitFormTinyMessageArgs>(async Args =>
                {
                    await new PostFormHandler().HandleAsync(Args).ConfigureAwait(false);
                });

            IsTrialBuild = true;
        }

        protected static readonly TinyIoCContainer container = TinyIoCContainer.Current;

        #region Url

        public ModuleUrlHelper DnnUrl { get; set; }

        public string ModulePath
        {
            get { return DnnUrl.ModulePath; }
        }

        #endregion

        #region Context

        public int ModuleId
        {
            get { return ModuleContext.ModuleId; }
        }

        public int TabId
        {
            get { return ModuleContext.TabId; }
        }

        public int PortalId
        {
            get { return ModuleContext.PortalId; }
        }

        public bool HasAdmin
        {
            // UserID must be positive, which rules out anonymous users before superuser or
            // Administrators role membership is checked.
            get { return User.UserID > 0 && (User.IsSuperUser || User.IsInRole("Administrators")); }
        }

        public bool HasEdit
        {
            // Edit access is checked against the active module's EDIT permission, and anonymous
            // users are rejected first.
            get { return User.UserID > 0 && ModulePermissionController.HasModuleAccess(SecurityAccessLevel.Edit, "EDIT", ActiveModule); }
        }

        public HttpContextBase Context
        {
            get { return HttpContext; }
        }

        public HttpRequestBase Request
        {
            get { return Context.Request; }
        }

        public Dictionary<string, object> MailSettings
        {
            // Builds a new dictionary on each read from the host's current SMTP settings, so later
            // host changes are reflected.
            get
            {
                return new Dictionary<string, object>
            {
                {"EnableSMTPSSL",Host.EnableSMTPSSL},
                {"SMTPServer", Host.SMTPServer},
                {"SMTPAuthentication", Host.SMTPAuthentication},
                {"SMTPUsername", Host.SMTPUsername},
                {"SMTPPassword", Host.SMTPPassword }
            };
            }
        }
        #endregion

        #region 日志
        /// <summary>
        /// One logger is shared by all instances and subclasses, and it is named after
        /// MvcControllerBase rather than the derived controller.
        /// </summary>
        protected static readonly DotNetNuke.Instrumentation.ILog Logger = LoggerSource.Instance.GetLogger(typeof(MvcControllerBase));
        public void WriteLogInfo(string Message)
        {
            Logger.Info(Message);
        }
        public void WriteLogError(string Message)
        {
            Logger.Error(Message);
        }
        public void WriteLogTrace(string Message)
        {
            Logger.Trace(Message);
        }
        public void WriteLogDebug(string Message)
        {
            Logger.Debug(Message);
        }
        public void WriteLogWarn(string Message)
        {
            Logger.Warn(Message);
        }
        #endregion

        #region Result
        public bool IsTrialBuild { get; set; }
        public readonly string TrialBuildUrl = "http://www.vendor.example/Store/tabid/58/ProductID/1660/Default.aspx";
        protected virtual RESTfulResult Success(string message)
        {
            return new RESTfulResult
            {
                success = true,
                msg = message
            };
        }

        protected virtual RESTfulResult Success(string message, Object data)
        {
            return new RESTfulResult
            {
                success = true,
                msg = message,
                data = data
            };
        }

        protected virtual RESTfulResult Error(string message)
        {
            return new RESTfulResult
            {
                success = false,
                msg = message
            };
        }

        protected virtual RESTfulResult Error(string message, Object data)
        {
            return new RESTfulResult
            {
                success = false,
                msg = message,
                data = data
            };
        }

        /// <summary>
        /// Unlike Error, this also sets code to 401 so the client can tell a failed login or
        /// permission check apart from other failures.
        /// </summary>
        protected virtual RESTfulResult UnAuthorized(string message)
        {
            return new RESTfulResult
            {
                success = false,
                msg = message,
                code = (int)HttpStatusCode.Unauthorized
            };
        }
        #endregion

        #region 语言包

        public string ModuleResourceFile { get; set; }

        public string Language
        {
            // A "language" request value wins; otherwise the value comes from the active tab's
            // culture code combined with the portal default language.
            get { return this.GetValue("language", ModuleContext.PortalSettings.ActiveTab.CultureCode.OrThis(ModuleContext.PortalSettings.DefaultLanguage)); }
        }

        public string Lang(string LanguageText)
        {
            // Derives the resource key from the text itself, so the same text always maps to the
            // same key; a null result becomes an empty key, which GetLang turns into ".Lang".
            var LKey = LanguageText.StringToAZ09() ?? "";
            return Lang(LKey, LanguageText);
        }

        public string Lang(string LKey, string LanguageText)
        {
            return GetLang(LKey, LanguageText, LocalResourceFile);
        }

        public string GLang(string LanguageText)
        {
            var LKey = LanguageText.StringToAZ09() ?? "";
            return GLang(LKey, LanguageText);
        }

        public string GLang(string LKey, string LanguageText)
        {
            return GetLang(LKey, LanguageText, ModuleResourceFile);
        }

        public string SharedLang(string LKey, string LanguageText = "")
        {
            // Appending ".Text" means shared and global lookups never end in ".Lang", so a missing
            // entry returns what GetString gave and is never written back.
            return GetLang(LKey + ".Text", LanguageText, Localization.SharedResourceFile);
        }

        public string GlobalLang(string LKey, string LanguageText = "")
        {
            return GetLang(LKey + ".Text", LanguageText, Localization.GlobalResourceFile);
        }

        private string GetLang(string LKey, string LanguageText, string ResourceFilePath)
        {
            // A key with no dot, or whose only dots are at position 0, gets ".Lang" appended. For
            // example, "Submit" becomes "Submit.Lang" and ".x" becomes ".x.Lang", while
            // "Title.Text" is kept as it is.
            if (LKey.IndexOf(".", StringComparison.Ordinal) < 1)
            {
                LKey += ".Lang";
            }
            var LText = Localization.GetString(LKey, ResourceFilePath);

            if (LText.IsNullOrEmpty() && LKey.EndsWith(".Lang"))
            {
                LText = LanguageText;
                //根据模块名称生成资源文件
                SetLang(LKey, LanguageText, ResourceFilePath);
            }
            return LText;
        }

        private void SetLang(string key, string value, string ResourceFilePath)
        {
            //临时存储当前语言版本
            // The culture the text was looked up in, which the site has checked; not the raw request value.
            var _Language = System.Globalization.CultureInfo.CurrentUICulture.Name;
            // Parallel.For over the single index 0 runs the body once and returns only after it
            // has finished, so the save completes before GetLang returns.
            Parallel.For(0, 1, (x) =>
            {
                //创建资源文件
                DirectoryInfo resourceDir = Server.MapPath(ResourceFilePath).GetFileInfo().Directory;
                // The resource file's folder may not exist yet for a new module folder name, so it
                // is created before SaveString writes the entry.
                if (!resourceDir.Exists)
                {
                    resourceDir.Create();
                }
                // Saves for the portal held in ModuleContext, under the culture captured above.
                LocalizationProvider.Instance.SaveString(key, value, ResourceFilePath, _Language, ModuleContext.PortalSettings,
                    DotNetNuke.Services.Localization.LocalizationProvider.CustomizedLocale.None, true, true);
            });
        }
        #endregion

        #region Common

        public T GetValue<T>(string Name, T errorReturn, bool IsLostHTML = true)
        {
            return HttpContext.Request.GetValue(Name, errorReturn, IsLostHTML);
        }

        public IFolderInfo GetFormFolder(int FormId)
        {
            var ModuleName = ModuleContext.Configuration.DesktopModule.ModuleName;
            // Each form gets its own folder "{ModuleName}/Uploads/{FormId}/" in the portal. It is
            // created on first use and fetched on later calls.
            IFolderInfo folder = FolderManager.Instance.GetFolder(PortalId, $"{ModuleName}/Uploads/{FormId}/");
            if (folder == null || folder.FolderID <= 0)
            {
                folder = FolderManager.Instance.AddFolder(PortalId, $"{ModuleName}/Uploads/{FormId}/");
            }
            return folder;
        }
        private IFolderInfo _ModuleFolder;
        public IFolderInfo ModuleFolder
        {
            get
            {
                // The folder is looked up, and created if absent, only while the cached value is
                // null or has a non-positive FolderID; after that the same instance is reused for
                // this controller.
                if (_ModuleFolder == null || _ModuleFolder.FolderID <= 0)
                {
                    var ModuleName = ModuleContext.Configuration.DesktopModule.ModuleName;
                    _ModuleFolder = FolderManager.Instance.GetFolder(PortalId, $"{ModuleName}/Uploads/");
                    if (_ModuleFolder == null || _ModuleFolder.FolderID <= 0)
                    {
                        _ModuleFolder = FolderManager.Instance.AddFolder(PortalId, $"{ModuleName}/Uploads/");
                    }
                }
                return _ModuleFolder;
            }
        }

        public T GetSetting<T>(string Name, T errorReturn, bool IsMain = true)
        {
            // IsMain picks the settings of the module that Setting_ModuleId points to; otherwise
            // the active module's own settings are read.
            return (IsMain ? MainSettings : ActiveModule.ModuleSettings).GetValue(Name, errorReturn);
        }

        public int Setting_ModuleId
        {
            get
            {
                // Without a stored Setting_ModuleId this module is its own form module, so its own
                // ModuleId is returned.
                if (ActiveModule.ModuleSettings["Setting_ModuleId"] == null)
                {
                    return ModuleId;
                }

                // The stored setting is converted with Convert.ToInt32, so a value that is not
                // numeric throws here.
                return Convert.ToInt32(ActiveModule.ModuleSettings["Setting_ModuleId"]);
            }
        }//获取表单模块ID

        public int Setting_TabId
        {
            get
            {
                if (ActiveModule.ModuleSettings["Setting_TabId"] == null)
                {
                    return TabId;
                }

                return Convert.ToInt32(ActiveModule.ModuleSettings["Setting_TabId"]);
            }
        }

        private ModuleInfo _MainModule = new ModuleInfo();
        public ModuleInfo MainModule
        {
            get
            {
                // The initial empty ModuleInfo is replaced whenever its ModuleID is zero or less.
                // The controller is asked for another module only when the settings point away
                // from this one.
                if (_MainModule == null || _MainModule.ModuleID <= 0)
                {
                    if (Setting_ModuleId != ModuleId)
                    {
                        _MainModule = ServiceLocator<IModuleController, ModuleController>.Instance.GetModule(Setting_ModuleId, Setting_TabId, false);
                    }
                    else
                    {
                        _MainModule = ActiveModule;
                    }
                }
                return _MainModule;
            }
        }

        private Hashtable _MainSettings = new Hashtable();
        public Hashtable MainSettings
        {
            get
            {
                // An empty table counts as not loaded, so when the main module has no settings
                // they are read again on every access.
                if (_MainSettings == null || _MainSettings.Count <= 0)
                {
                    _MainSettings = MainModule.ModuleSettings;
                }
                return _MainSettings;
            }
        }

        private IDictionary _SiteSettings = new Dictionary<string, string>();
        public IDictionary SiteSettings
        {
            get
            {
                if (_SiteSettings == null || _SiteSettings.Count <= 0)
                {
                    // Loaded lazily; as with MainSettings, an empty result is fetched again on the
                    // next read.
                    _SiteSettings = ServiceLocator<IPortalController, PortalController>.Instance.GetPortalSettings(PortalId);
                }
                return _SiteSettings;
            }
        }

        #endregion

        protected override void Initialize(RequestContext requestContext)
        {
            base.Initialize(requestContext);
            this.DnnUrl = new ModuleUrlHelper(requestContext, this);
            // With no module configuration the folder name segment is empty and the path becomes
            // "~/DesktopModules/MVC//…".
            ModuleResourceFile = $"~/DesktopModules/MVC/{ModuleContext.Configuration?.DesktopModule.FolderName}/{Localization.LocalResourceDirectory}/ModuleResourceFile.resx";
        }

        /// <summary>
        /// Hides the base method with a public one that forwards to it unchanged.
        /// </summary>
        public new PartialViewResult PartialView(string viewName, object model)
        {
            return base.PartialView(viewName, model);
        }

        public string RenderTemplate(string TemplateName, dynamic model)
        {
            var templateContent = "";
            if (!String.IsNullOrEmpty(TemplateName))
            {
                // TemplateName is resolved relative to the module path; a missing file or empty
                // name renders an empty source with the model.
                var TemplateFile = new FileInfo(Context.Server.MapPath(ModulePath + TemplateName));
                if (TemplateFile.Exists)
                {
                    templateContent = TemplateFile.ReadAllText();
                }
            }

            return ServiceLocator<IViewTemplate, ViewTemplate>.Instance.RenderForSource(templateContent, model);
        }

        #region ClientResource

        public void BindResources(List<ResourceEntity> Resources, int Priority = 100, bool Async = false)
        {
            if (Resources != null && Resources.Count > 0)
            {
                foreach (ResourceEntity Resource in Resources)
                {
                    if (Resource != null && !Resource.Resource.IsNullOrWhiteSpace())
                    {
                        var Name = !String.IsNullOrEmpty(Resource.Name) ? Resource.Name : Path.GetFileName(Context.Server.MapPath(Resource.Resource));
                        // Async resources are offset by 300 so they sort after synchronous ones.
                        // With Priority 100 and Async true, the first resource gets 400 and the
                        // next 401.
                        var ResourcePriority = (Async ? 300 + Priority : Priority);
                        if (Resource.Suffix == "css")
                        {
                            this.BindStyleFile(Name, Resource.Resource, ResourcePriority, Async);
                        }
                        else if (Resource.Suffix == "js")
                        {
                            this.BindJavaScriptFile(Name, Resource.Resource, ResourcePriority, Async);
                        }

                        //资源顺序
                        Priority = Priority + 1;
                    }
                }
            }
        }

        public void BindStyleFile(string Name, string FilePath, int priority = 50, bool Async = false)
        {
            // Context.Items holds the names already included in this request. A name is recorded
            // only when the ClientResourceIncludes control exists, so if the control is missing a
            // later call tries again.
            if (!Context.Items.Contains(Name))
            {
                Control ClientResourceIncludes = this.DnnPage.FindControl("ClientResourceIncludes");
                if (ClientResourceIncludes != null)
                {
                    var cssInclude = new DnnCssInclude
                    {
                        ForceProvider = "DnnPageHeaderProvider",
                        Priority = priority,
                        FilePath = FilePath,
                        Name = Name
                    };

                    if (Async)
                    {
                        // The stylesheet starts with media "none" so it does not block rendering,
                        // and onload copies the title "all" into media to apply it once loaded.
                        cssInclude.HtmlAttributes.Add("media", "none");
                        cssInclude.HtmlAttributes.Add("title", "all");
                        cssInclude.HtmlAttributes.Add("onload", "this.media=this.title");
                    }

                    ClientResourceIncludes.Controls.Add(cssInclude);
                    Context.Items.Add(Name, "true");
                }
            }
        }

        public void BindJavaScriptFile(string Name, string FilePath, int priority = 50, bool Async = false)
        {
            if (!Context.Items.Contains(Name))
            {
                Control ClientResourceIncludes = this.DnnPage.FindControl("ClientResourceIncludes");
                if (ClientResourceIncludes != null)
                {
                    // With async loading the reCAPTCHA script is not included directly but
                    // deferred to the first user click or scroll by the inline loader below.
                    if (Name == "google.recaptcha" & Async)
                    {
                        GoogleRecaptchaAsync(FilePath);
                    }
                    else
                    {
                        var jsInclude = new DnnJsInclude
                        {
                            ForceProvider = Async ? "DnnFormBottomProvider" : "DnnBodyProvider",
                            Priority = priority,
                            FilePath = FilePath,
                            Name = Name
                        };
                        if (Async)
                        {
                            jsInclude.HtmlAttributes.Add("async", "async");
                        }
                        ClientResourceIncludes.Controls.Add(jsInclude);
                    }
                    Context.Items.Add(Name, "true");
                }
            }
        }

        private void GoogleRecaptchaAsync(string ApiUrl)
        {
            var defaultScript = new StringBuilder();
            defaultScript.Append("<script async>").AppendLine();
            defaultScript.Append("var LoadGoogleRecaptchaApi = function (event) {").AppendLine();
            // Only user-generated events load the API, and the listeners are removed after the
            // first load so the script is appended once.
            defaultScript.Append(" if (event.isTrusted) {").AppendLine();
            defaultScript.Append("     var recaptcha = document.createElement('script');").AppendLine();
            defaultScript.Append("     recaptcha.type = 'text/javascript';").AppendLine();
            defaultScript.Append("     recaptcha.async = true;").AppendLine();
            defaultScript.AppendFormat("     recaptcha.src = '{0}';", ApiUrl).AppendLine();
            defaultScript.Append("     document.getElementsByTagName('body')[0].appendChild(recaptcha);").AppendLine();
            defaultScript.Append("             ['click', 'scroll'].forEach(function (e) {").AppendLine();
            defaultScript.Append("                document.removeEventListener(e, LoadGoogleRecaptchaApi)").AppendLine();
            defaultScript.Append("            });").AppendLine();
            defaultScript.Append("        }").AppendLine();
            defaultScript.Append("    };").AppendLine();
            defaultScript.Append("    ['click', 'scroll'].forEach(function (e) {").AppendLine();
            defaultScript.Append("        document.addEventListener(e, LoadGoogleRecaptchaApi);").AppendLine();
            defaultScript.Append("    });").AppendLine();
            defaultScript.Append("</script>").AppendLine();
            // Registered under the key "RecaptchaAsync" for this controller type, so repeated
            // calls in one page add the loader block only once.
            DnnPage.ClientScript.RegisterClientScriptBlock(GetType(), "RecaptchaAsync", defaultScript.ToString());
        }



        #endregion
    }
}
