/*
 * Provides the common base for the form builder's Web API controllers. It offers request and
 * response shortcuts, uniform RESTfulResult replies, text lookup that writes missing entries back
 * to resource files, module settings, an upload folder and URL building. Settings come from a
 * "main" module that may differ from the one serving the request. Setting_ModuleId and
 * Setting_TabId locate that module, MainModule loads and caches it, and MainSettings, GetSetting
 * and NavigateURL read through it. Lang and GLang both end in GetLang, which calls SetLang on a
 * miss. Action and Api fill route values the same way and differ in URL prefix and in where the
 * module and tab ids come from.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;
using DotNetNuke.Common;
using DotNetNuke.Common.Utilities;
using DotNetNuke.ComponentModel;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Framework;
using DotNetNuke.Security.Permissions;
using DotNetNuke.Services.FileSystem;
using DotNetNuke.Services.Localization;
using DotNetNuke.Web.Api;
using DotNetNuke.Web.Mvc.Common;
using DotNetNuke.Instrumentation;
using System.Web.Routing;
using System.Reflection;
using System.Threading.Tasks;
using System.Web.Hosting;
using NorteNor.Modules.ModuleAnalyzing;
// ReSharper disable InconsistentNaming
namespace NorteNor.FormBuilder
{
    /// <summary>
    /// 模块的API 父类
    /// </summary>
    public abstract class ApiControllerBase : DnnApiController
    {
        /// <summary>
        /// Cached upload folder, loaded by ModuleFolder on first use and kept for the life of this
        /// controller instance.
        /// </summary>
        private IFolderInfo _ModuleFolder;
        /// <summary>
        /// Starts as an empty ModuleInfo rather than null; MainModule treats any module whose
        /// ModuleID is not positive as not yet loaded, so the first read still fetches the real
        /// one.
        /// </summary>
        private ModuleInfo _MainModule = new ModuleInfo();
        /// <summary>
        /// Starts empty; MainSettings reloads whenever this table has no entries, so a main module
        /// with no settings is read again on every access.
        /// </summary>
        private Hashtable _MainSettings = new Hashtable();
        /// <summary>
        /// Comma-separated keys handed to ToUrl as its exclusion list, since controller and action
        /// already appear in the URL path.
        /// </summary>
        private const string ExcludedQueryStringParams = "action,controller";
        /// <summary>
        /// 构造
        /// </summary>
        public ApiControllerBase()
        {
            //当应用程序启动时自动初始化全局映射配置
            if (Mapster.TypeAdapterConfig.GlobalSettings.RuleMap == null || Mapster.TypeAdapterConfig.GlobalSettings.RuleMap.Count <= 0 || !(from x in Mapster.TypeAdapterConfig.GlobalSettings.RuleMap where x.Key.Source.FullName.StartsWith("NorteNor.FormBuilder") select x).Any())
            {
                // Registers the Mapster configurations found in the assembly of the concrete
                // controller type, but only while the global rule map holds no rule whose source
                // type's full name starts with NorteNor.FormBuilder; once a scan has added such
                // rules, later controller instances skip the scan.
                Mapster.TypeAdapterConfig.GlobalSettings.Scan(this.GetType().Assembly);
            }
        }


        /// <summary>
        /// HTTP上下文
        /// </summary>
        public HttpContextBase Context
        {
            get
            {
                // The ASP.NET context is taken from the request message's MS_HttpContext property,
                // which the Web API web host sets; Request and Response below both go through it.
                return (HttpContextBase)base.Request.Properties["MS_HttpContext"];
            }
        }

        /// <summary>
        /// HTTP请求
        /// </summary>
        public HttpRequestBase Request
        {
            get
            {
                // This property hides the base Request, which is the HttpRequestMessage;
                // RequestMessage gives access to that one.
                return this.Context.Request;
            }
        }

        /// <summary>
        /// HTTP请求消息
        /// </summary>
        public System.Net.Http.HttpRequestMessage RequestMessage
        {
            get
            {
                return base.Request;
            }
        }

        /// <summary>
        /// HTTP响应包
        /// </summary>
        public HttpResponseBase Response
        {
            get
            {
                return this.Context.Response;
            }
        }


        /// <summary>
        /// 当前模块ID
        /// </summary>
        public int ModuleId
        {
            get { return ActiveModule.ModuleID; }
        }

        /// <summary>
        /// 当前页面ID
        /// </summary>
        public int TabId
        {
            // The page actually serving this request, which can differ from Setting_TabId.
            get { return PortalSettings.ActiveTab.TabID; }
        }

        /// <summary>
        /// 当前站点ID
        /// </summary>
        public int PortalId
        {
            get { return PortalSettings.PortalId; }
        }

        /// <summary>
        /// 当前访客是否为 管理员、超级用户
        /// </summary>
        public bool HasAdmin
        {
            get
            {
                // UserId must be positive, so anonymous visitors are excluded before roles are
                // checked; a superuser or a member of the Administrators role qualifies.
                return this.PortalSettings.UserId > 0 && (this.UserInfo.IsSuperUser || this.UserInfo.IsInRole("Administrators"));
            }
        }




        /// <summary>
        /// 执行成功消息
        /// </summary>
        /// <param name="message">消息</param>
        /// <returns></returns>
        protected virtual RESTfulResult Success(string message)
        {
            return new RESTfulResult { success = true, msg = message };
        }


        /// <summary>
        /// 执行成功消息
        /// </summary>
        /// <param name="message">消息</param>
        /// <param name="data">携带数据</param>
        /// <returns></returns>
        protected virtual RESTfulResult Success(string message, object data)
        {
            return new RESTfulResult { success = true, msg = message, data = data };
        }

        /// <summary>
        /// 执行错误消息
        /// </summary>
        /// <param name="message">消息</param>
        /// <returns></returns>
        protected virtual RESTfulResult Error(string message)
        {
            return new RESTfulResult { success = false, msg = message };
        }

        /// <summary>
        /// 执行错误消息
        /// </summary>
        /// <param name="message">消息</param>
        /// <param name="data">携带数据</param>
        /// <returns></returns>
        protected virtual RESTfulResult Error(string message, object data)
        {
            return new RESTfulResult { success = false, msg = message, data = data };
        }

        /// <summary>
        /// 未验证身份错误
        /// </summary>
        /// <param name="message">消息</param>
        /// <returns></returns>
        protected virtual RESTfulResult UnAuthorized(string message)
        {
            // Same as Error except that code is set to 401; the other reply helpers leave code at
            // its default.
            return new RESTfulResult { success = false, msg = message, code = (int)HttpStatusCode.Unauthorized };
        }



        /// <summary>
        /// Logger
        /// </summary>
        protected static readonly ILog Logger = LoggerSource.Instance.GetLogger(typeof(DnnApiController));




        /// <summary>
        /// 模块语言文件
        /// </summary>
        public string ModuleResourceFile => $"~/DesktopModules/MVC/{ActiveModule.DesktopModule.FolderName}/{Localization.LocalResourceDirectory}/ModuleResourceFile.resx";

        /// <summary>
        /// 当前语言文件
        /// </summary>
        public string LocalResourceFile => $"~/DesktopModules/MVC/{ActiveModule.DesktopModule.FolderName}/{Localization.LocalResourceDirectory}/{ControllerContext.ControllerDescriptor.ControllerName}.resx";



        /// <summary>
        /// 当前页面或者模块语言
        /// </summary>
        /// <returns></returns>
        public string Language
        {
            get
            {
                // A language value in the request wins; without it the active tab's culture code
                // is used, with the portal's default language passed to OrThis as the alternative.
                // GenerateUrl and ApiUrl put this value into each URL as Language.
                return GetValue("language", PortalSettings.ActiveTab.CultureCode.OrThis(PortalSettings.DefaultLanguage));
            }
        }


        #region 多语言相关


        /// <summary>
        /// 获取当前模块语言
        /// </summary>
        /// <param name="LanguageText">英文文本，自动生成Key</param>
        /// <returns></returns>
        public string Lang(string LanguageText)
        {
            // The key is derived from the text itself by StringToAZ09, or is empty if that yields
            // null; the same text then serves as the fallback written to the file.
            var LKey = LanguageText.StringToAZ09() ?? "";
            return Lang(LKey, LanguageText);
        }

        /// <summary>
        /// 获取当前模块语言
        /// </summary>
        /// <param name="LKey">指定Key</param>
        /// <param name="LanguageText">英文文本</param>
        /// <returns></returns>
        public string Lang(string LKey, string LanguageText)
        {
            // Looks up in the resource file named after the current controller, so each controller
            // keeps its own entries.
            return GetLang(LKey, LanguageText, this.LocalResourceFile);
        }

        /// <summary>
        /// 获取全局模块语言
        /// </summary>
        /// <param name="LanguageText">英文文本，自动生成Key</param>
        /// <returns></returns>
        public string GLang(string LanguageText)
        {
            var LKey = StringExtensions.StringToAZ09(LanguageText) ?? "";
            return GLang(LKey, LanguageText);
        }

        /// <summary>
        /// 获取全局模块语言
        /// </summary>
        /// <param name="LKey">指定Key</param>
        /// <param name="LanguageText">英文文本</param>
        /// <returns></returns>
        public string GLang(string LKey, string LanguageText)
        {
            // Looks up in ModuleResourceFile, the resource file shared by every controller of the
            // module.
            return GetLang(LKey, LanguageText, this.ModuleResourceFile);
        }


        /// <summary>
        /// 获取全局语言
        /// </summary>
        /// <param name="LKey"></param>
        /// <param name="LanguageText"></param>
        /// <returns></returns>
        public string SharedLang(string LKey, string LanguageText = "")
        {
            // For a key that is non-empty and does not start with a dot, the appended .Text keeps
            // GetLang from adding .Lang. A missing entry therefore returns the lookup result as
            // is, not LanguageText, and nothing is written to the shared file.
            return GetLang(LKey + ".Text", LanguageText, Localization.SharedResourceFile);
        }


        /// <summary>
        /// 获取全局语言
        /// </summary>
        /// <param name="LKey"></param>
        /// <param name="LanguageText"></param>
        /// <returns></returns>
        public string GlobalLang(string LKey, string LanguageText = "")
        {
            // Same rule as SharedLang, applied to the global resource file.
            return GetLang(LKey + ".Text", LanguageText, Localization.GlobalResourceFile);
        }


        private string GetLang(string LKey, string LanguageText, string ResourceFilePath)
        {
            // A key whose first dot is at index 1 or later is used as given; a key with no dot, or
            // one starting with a dot, gets .Lang appended. For example Title becomes Title.Lang,
            // while Form.Title stays unchanged.
            if (LKey.IndexOf(".", StringComparison.Ordinal) < 1)
            {
                LKey = LKey + ".Lang";
            }
            string Text = Localization.GetString(LKey, ResourceFilePath);
            // Only .Lang keys fall back to LanguageText and are written back, so a missing
            // explicit key such as Form.Title returns the lookup result unchanged.
            if (Text.IsNullOrEmpty() && LKey.EndsWith(".Lang"))
            {
                Text = LanguageText;
                SetLang(LKey, LanguageText, ResourceFilePath);
            }
            return Text;
        }

        private void SetLang(string key, string value, string ResourceFilePath)
        {
            // The culture the text was looked up in, which the site has checked; not the raw request value.
            var _Language = System.Globalization.CultureInfo.CurrentUICulture.Name;
            // The save runs once and blocks until done. The path is mapped before, on the request
            // thread: under Mono HostingEnvironment.MapPath gives null without an HTTP context.
            var resourceDir = HostingEnvironment.MapPath(ResourceFilePath).GetFileInfo().Directory;
            // The folder is created first so SaveString has a directory to write into; the entry
            // is saved under the current UI culture with this request's portal settings.
            Parallel.For(0, 1, x =>
            {
                if (resourceDir.Exists == false)
                {
                    resourceDir.Create();
                }
                LocalizationProvider.Instance.SaveString(key, value, ResourceFilePath, _Language, this.PortalSettings, LocalizationProvider.CustomizedLocale.None, true, true);
            });
        }


        #endregion


        #region 配置信息






        /// <summary>
        /// 获取 参数 值
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="Name"></param>
        /// <param name="errorReturn"></param>
        /// <param name="IsLostHTML"></param>
        /// <returns></returns>
        public T GetValue<T>(string Name, T errorReturn, bool IsLostHTML = true)
        {
            // Delegates to the GetValue extension on the ASP.NET request, with errorReturn as the
            // fallback and IsLostHTML passed through.
            return Request.GetValue(Name, errorReturn, IsLostHTML);
        }




        /// <summary>
        /// 获取 配置信息
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="Name"></param>
        /// <param name="errorReturn"></param>
        /// <param name="IsMain"></param>
        /// <returns></returns>
        public T GetSetting<T>(string Name, T errorReturn, bool IsMain = true)
        {
            // IsMain selects the settings of MainModule; false reads the settings of the module
            // actually serving the request.
            return (IsMain ? MainSettings : ActiveModule.ModuleSettings).GetValue(Name, errorReturn);
        }



        /// <summary>
        /// 配置信息的 模块ID
        /// </summary>
        public int Setting_ModuleId
        {
            get
            {
                // When the serving module has no Setting_ModuleId setting, it is its own main
                // module. A stored value that is not numeric makes Convert.ToInt32 throw.
                if (ActiveModule.ModuleSettings["Setting_ModuleId"] == null)
                {
                    return ModuleId;
                }
                return Convert.ToInt32(ActiveModule.ModuleSettings["Setting_ModuleId"]);
            }
        }

        /// <summary>
        /// 配置信息的 所在页面ID
        /// </summary>
        public int Setting_TabId
        {
            get
            {
                // Falls back to the serving page in the same way when no Setting_TabId is stored.
                if (ActiveModule.ModuleSettings["Setting_TabId"] == null)
                {
                    return TabId;
                }
                return Convert.ToInt32(ActiveModule.ModuleSettings["Setting_TabId"]);
            }
        }


        /// <summary>
        /// 配置信息的 模块
        /// </summary>
        public ModuleInfo MainModule
        {
            get
            {
                // Loaded once per controller instance; the ModuleID check also catches the empty
                // ModuleInfo the field starts with.
                if (_MainModule == null || _MainModule.ModuleID <= 0)
                {
                    // 获取存储配置信息的 模块
                    if (Setting_ModuleId != ModuleId)
                    {
                        // Another module holds the settings, so it is fetched by its id and tab;
                        // the final false lets ModuleController answer from its cache.
                        _MainModule = ModuleController.Instance.GetModule(Setting_ModuleId, Setting_TabId, false);
                    }
                    else
                    {
                        // The serving module is its own main module, so no lookup is needed.
                        _MainModule = ActiveModule;
                    }
                }

                return _MainModule;
            }
        }


        /// <summary>
        /// 配置信息的 模块配置
        /// </summary>
        public Hashtable MainSettings
        {
            get
            {
                if (_MainSettings == null || _MainSettings.Count <= 0)
                {
                    // Keeps a reference to MainModule's settings table; an empty table is fetched
                    // again on the next read.
                    _MainSettings = MainModule.ModuleSettings;
                }

                return _MainSettings;
            }
        }




        /// <summary>
        /// 模块 上传文件夹
        /// </summary>
        public IFolderInfo ModuleFolder
        {
            get
            {
                // Uses the cached folder when it has a positive FolderID; otherwise it looks the
                // folder up again.
                if (_ModuleFolder == null || _ModuleFolder.FolderID <= 0)
                {
                    string FolderName = ActiveModule.DesktopModule.ModuleName;
                    // The folder path is the desktop module's name followed by /Uploads/, within
                    // the current portal.
                    _ModuleFolder = DotNetNuke.Services.FileSystem.FolderManager.Instance.GetFolder(PortalId, FolderName + "/Uploads/");

                    // 未找到用户文件夹 创建用户文件夹
                    if (_ModuleFolder == null || _ModuleFolder.FolderID <= 0)
                    {
                        // A missing folder is created at the same relative path, so the getter
                        // yields a folder whether or not one existed before.
                        _ModuleFolder = DotNetNuke.Services.FileSystem.FolderManager.Instance.AddFolder(PortalId, FolderName + "/Uploads/");
                    }
                }
                return _ModuleFolder;
            }
        }



        #endregion



        #region 生成地址

        /// <summary>
        /// 当前页面跳转地址
        /// </summary>
        /// <param name="additionalParameters"></param>
        /// <returns></returns>
        public string NavigateURL(params string[] additionalParameters)
        {
            // Targets Setting_TabId, the page of the main module, not the page serving this
            // request.
            return DotNetNuke.Common.Globals.NavigateURL(Setting_TabId, "", additionalParameters);
        }

        /// <summary>
        /// 获取跳转地址
        /// </summary>
        /// <param name="tabID"></param>
        /// <param name="controlKey"></param>
        /// <param name="additionalParameters"></param>
        /// <returns></returns>
        public string NavigateURL(int tabID, string controlKey, params string[] additionalParameters)
        {
            return DotNetNuke.Common.Globals.NavigateURL(tabID, controlKey, additionalParameters);

        }


        #region Action



        /// <summary>
        /// 默认页路径
        /// </summary>
        /// <returns></returns>
        public string Action()
        {
            // The default action is addressed by an empty string rather than a built URL.
            return "";
        }

        /// <summary>
        /// 跳转到指定 Action
        /// </summary>
        /// <param name="actionName"></param>
        /// <returns></returns>
        public string Action(string actionName)
        {
            return GenerateUrl(actionName, null, new RouteValueDictionary());
        }

        /// <summary>
        /// 跳转到指定 Action
        /// </summary>
        /// <param name="actionName"></param>
        /// <param name="routeValues"></param>
        /// <returns></returns>
        public string Action(string actionName, RouteValueDictionary routeValues)
        {
            return GenerateUrl(actionName, null, routeValues);
        }

        /// <summary>
        /// 跳转到指定 Action
        /// </summary>
        /// <param name="actionName"></param>
        /// <param name="routeValues"></param>
        /// <returns></returns>
        public string Action(string actionName, object routeValues)
        {
            // Properties of an anonymous or plain object become route values through
            // TypeHelper.ObjectToDictionary.
            return GenerateUrl(actionName, null, TypeHelper.ObjectToDictionary(routeValues));
        }


        /// <summary>
        /// 跳转到指定 Action
        /// </summary>
        /// <param name="actionName"></param>
        /// <param name="controllerName"></param>
        /// <returns></returns>
        public string Action(string actionName, string controllerName)
        {
            return GenerateUrl(actionName, controllerName, new RouteValueDictionary());
        }

        /// <summary>
        /// 跳转到指定 Action
        /// </summary>
        /// <param name="actionName"></param>
        /// <param name="controllerName"></param>
        /// <param name="routeValues"></param>
        /// <returns></returns>
        public string Action(string actionName, string controllerName, RouteValueDictionary routeValues)
        {
            return GenerateUrl(actionName, controllerName, routeValues);
        }

        /// <summary>
        /// 跳转到指定 Action
        /// </summary>
        /// <param name="actionName"></param>
        /// <param name="controllerName"></param>
        /// <param name="routeValues"></param>
        /// <returns></returns>
        public string Action(string actionName, string controllerName, object routeValues)
        {
            return GenerateUrl(actionName, controllerName, TypeHelper.ObjectToDictionary(routeValues));
        }

        private string GenerateUrl(string actionName, string controllerName, RouteValueDictionary routeValues)
        {
            // The passed dictionary is changed in place. Controller and action are always
            // overwritten, and the current route's controller is used when none is named.
            routeValues["controller"] = controllerName ?? ControllerContext?.RouteData.Values["controller"];
            routeValues["action"] = actionName;

            // Language, moduleid and tabid are filled only when absent, so callers can override
            // each one; RouteValueDictionary matches keys without regard to case. The defaults
            // here are the serving module and page.
            if (!routeValues.ContainsKey("Language"))
            {
                routeValues["Language"] = Language;
            }

            if (!routeValues.ContainsKey("moduleid"))
            {
                routeValues["moduleid"] = ModuleId;
            }
            if (!routeValues.ContainsKey("tabid"))
            {
                routeValues["tabid"] = TabId;
            }

            // For example, Action("Edit", new { id = 5 }) from the current controller gives a
            // prefix ending in /<controller>/Edit/. The values id, Language, moduleid and tabid
            // are handed to ToUrl.
            return GenerateUrl(routeValues);
        }


        /// <summary>
        /// 转换 Url 字符串
        /// </summary>
        /// <param name="routeValues"></param>
        /// <returns></returns>
        public string GenerateUrl(RouteValueDictionary routeValues)
        {
            // This produces "<portal alias with
            // http>/DesktopModules/MVC/NorteNor_FormBuilder/<controller>/<action>/" followed by the
            // remaining route values as query parameters.
            return string.Format("{0}/DesktopModules/MVC/NorteNor_FormBuilder/{1}/{2}/", Globals.AddHTTP(PortalSettings.PortalAlias.HTTPAlias), routeValues["controller"], routeValues["action"])
                .ToUrl(routeValues, ExcludedQueryStringParams);
        }
        

        #endregion




        #region API

        /// <summary>
        /// 跳转到指定 api
        /// </summary>
        /// <param name="actionName"></param>
        /// <returns></returns>
        public string Api(string actionName)
        {
            // Each Api overload ends in ApiUrl, which fills route values like GenerateUrl but
            // builds the API prefix.
            return ApiUrl(actionName, null, new RouteValueDictionary());
        }

        /// <summary>
        /// 跳转到指定 api
        /// </summary>
        /// <param name="actionName"></param>
        /// <param name="routeValues"></param>
        /// <returns></returns>
        public string Api(string actionName, RouteValueDictionary routeValues)
        {
            return ApiUrl(actionName, null, routeValues);
        }

        /// <summary>
        /// 跳转到指定 api
        /// </summary>
        /// <param name="actionName"></param>
        /// <param name="routeValues"></param>
        /// <returns></returns>
        public string Api(string actionName, object routeValues)
        {
            return ApiUrl(actionName, null, TypeHelper.ObjectToDictionary(routeValues));
        }

        /// <summary>
        /// 跳转到指定 api
        /// </summary>
        /// <param name="actionName"></param>
        /// <param name="controllerName"></param>
        /// <returns></returns>
        public string Api(string actionName, string controllerName)
        {
            return ApiUrl(actionName, controllerName, new RouteValueDictionary());
        }

        /// <summary>
        /// 跳转到指定 api
        /// </summary>
        /// <param name="actionName"></param>
        /// <param name="controllerName"></param>
        /// <param name="routeValues"></param>
        /// <returns></returns>
        public string Api(string actionName, string controllerName, RouteValueDictionary routeValues)
        {
            return ApiUrl(actionName, controllerName, routeValues);
        }

        /// <summary>
        /// 跳转到指定 api
        /// </summary>
        /// <param name="actionName"></param>
        /// <param name="controllerName"></param>
        /// <param name="routeValues"></param>
        /// <returns></returns>
        public string Api(string actionName, string controllerName, object routeValues)
        {
            return ApiUrl(actionName, controllerName, TypeHelper.ObjectToDictionary(routeValues));
        }

        private string ApiUrl(string actionName, string controllerName, RouteValueDictionary routeValues)
        {
            // Controller and action are overwritten in the caller's dictionary, as in GenerateUrl.
            routeValues["controller"] = controllerName ?? ControllerContext?.RouteData.Values["controller"];
            routeValues["action"] = actionName;

            if (!routeValues.ContainsKey("Language"))
            {
                routeValues["Language"] = Language;
            }

            if (!routeValues.ContainsKey("moduleid"))
            {
                // The default moduleid and tabid differ from GenerateUrl. They come from the
                // serving module's own Setting_ModuleId and Setting_TabId settings, falling back
                // to the serving module and page, so API calls are addressed to the main module.
                routeValues["moduleid"] = GetSetting("Setting_ModuleId", ModuleId,false);
            }
            if (!routeValues.ContainsKey("tabid"))
            {
                routeValues["tabid"] = GetSetting("Setting_TabId", TabId,false);
            }
            // For example, Api("Save") on a module whose Setting_ModuleId is 42 hands moduleid 42
            // to ToUrl, even though another module served the page.
            return ApiUrl(routeValues);
        }

        private string ApiUrl(RouteValueDictionary routeValues)
        {
            // API addresses use the "/DesktopModules/NorteNor_FormBuilder/Api/" prefix, which has
            // no "MVC" segment.
            return string.Format("{0}/DesktopModules/NorteNor_FormBuilder/Api/{1}/{2}/", Globals.AddHTTP(PortalSettings.PortalAlias.HTTPAlias), routeValues["controller"], routeValues["action"])
               .ToUrl(routeValues, ExcludedQueryStringParams);
        }
        
        #endregion
        #endregion
    }
}
