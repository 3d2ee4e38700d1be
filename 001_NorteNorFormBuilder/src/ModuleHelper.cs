/*
 * Gives the form builder's MVC views a helper built on the DNN view helper. It adds module paths,
 * common page URLs, request values, settings of a possibly separate main module and localized
 * text. The constructor fixes the URL helper and the module-wide resource file. ModulePath,
 * MainModule and MainSettings are computed on first use and cached for the helper's life. Lang and
 * GLang pass through GetLang, which writes any missing entry back through SetLang. TinymceLang
 * uses Language and ModulePath to pick an editor language file that exists on disk.
 */
using NorteNor.Modules.ModuleAnalyzing;
using DotNetNuke.Common;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Web.Mvc.Helpers;
using DotNetNuke.Services.Localization;
using System.Web.Routing;
using System.Web;
using System.Web.Mvc;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.IO;
// ReSharper disable InconsistentNaming
namespace NorteNor.FormBuilder
{
    /// <summary>
    /// 模块 帮组器
    /// </summary>
    /// <typeparam name="TModel"></typeparam>
    public class ModuleHelper<TModel> : DnnHelper<TModel>
    {
        /// <summary>
        /// Resolved module folder URL, filled by ModulePath on first use.
        /// </summary>
        private string _ModulePath;
        /// <summary>
        /// Null until MainModule loads it; reloaded while its ModuleID is not positive.
        /// </summary>
        private ModuleInfo _MainModule;
        /// <summary>
        /// Reloaded by MainSettings while null or empty.
        /// </summary>
        private Hashtable _MainSettings;



        /// <summary>
        /// DnnURL
        /// </summary>
        public ModuleUrlHelper DnnUrl { get; set; }

        /// <summary>
        /// 构造
        /// </summary>
        /// <param name="viewContext"></param>
        /// <param name="viewDataContainer"></param>
        public ModuleHelper(ViewContext viewContext, IViewDataContainer viewDataContainer) : base(
            viewContext,
            viewDataContainer,
            RouteTable.Routes)
        {
            
            // Built from the same view context, so Content resolves paths for this request.
            DnnUrl = new ModuleUrlHelper(viewContext);

            // 变更模块语言文件
            ModuleResourceFile = $"~/DesktopModules/MVC/{ModuleContext.Configuration.DesktopModule.FolderName}/{Localization.LocalResourceDirectory}/ModuleResourceFile.resx";
        }



        /// <summary>
        /// 模块路径
        /// </summary>
        public string ModulePath
        {
            get
            {
                if (_ModulePath.IsNullOrEmpty())
                {
                    // Resolves the app-relative module folder into a URL through DnnUrl; the
                    // trailing slash lets callers such as TinymceLang append file paths directly.
                    _ModulePath = DnnUrl.Content($"~/DesktopModules/MVC/{ModuleContext.Configuration.DesktopModule.FolderName}/");
                }
                return _ModulePath;
            }
        }





        /// <summary>
        /// 退出页面地址
        /// </summary>
        public string LogoffUrl => Globals.NavigateURL(ModuleContext.TabId, "Logoff");

        /// <summary>
        /// 登录页面地址
        /// </summary>
        public string LoginURL => Globals.LoginURL(System.Web.HttpUtility.UrlEncode(ViewContext.RequestContext.HttpContext.Request.RawUrl), true);

        /// <summary>
        /// 用户信息 页面地址
        /// </summary>
        public string UserProfileURL => Globals.NavigateURL(ModuleContext.PortalSettings.UserTabId, "Profile", $"userId={ModuleContext.PortalSettings.UserId}", "pageno=1", "popUp=true");

        /// <summary>
        /// 模块首页地址
        /// </summary>
        public string ModuleIndexURL => Globals.NavigateURL(ModuleContext.TabId);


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
            // Reads from the view's HTTP request through the GetValue extension, with errorReturn
            // as the fallback.
            return ViewContext.HttpContext.Request.GetValue(Name, errorReturn, IsLostHTML);
        }

        /// <summary>
        /// 获取 参数 值
        /// </summary>
        /// <param name="Name"></param>
        /// <param name="errorReturn"></param>
        /// <param name="IsLostHTML"></param>
        /// <returns></returns>
        public string GetValue(string Name, string errorReturn, bool IsLostHTML = true)
        {
            return GetValue<string>(Name, errorReturn, IsLostHTML);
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
            // IsMain selects MainModule's settings; false reads ModuleContext.Settings of the
            // module rendering the view.
            return (IsMain ? MainSettings : ModuleContext.Settings).GetValue(Name, errorReturn);
        }

        /// <summary>
        /// 获取 配置信息
        /// </summary>
        /// <param name="Name"></param>
        /// <param name="errorReturn"></param>
        /// <returns></returns>
        public string GetSetting(string Name, string errorReturn)
        {
            return GetSetting<string>(Name, errorReturn);
        }



        /// <summary>
        /// 配置信息的 模块ID
        /// </summary>
        public int Setting_ModuleId
        {
            get
            {
                // The setting is read from ActiveModule, while the fallback is
                // ModuleContext.ModuleId.
                if (ActiveModule.ModuleSettings["Setting_ModuleId"] == null)
                {
                    return ModuleContext.ModuleId;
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
                if (ActiveModule.ModuleSettings["Setting_TabId"] == null)
                {
                    return ModuleContext.TabId;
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
                // Loaded once per helper; a module without a positive ModuleID counts as not
                // loaded.
                if (_MainModule == null || _MainModule.ModuleID <= 0)
                {
                    // 获取存储配置信息的 模块
                    if (Setting_ModuleId != ModuleContext.ModuleId)
                    {
                        // Fetched through the module cache, since the last argument does not
                        // ignore it.
                        _MainModule = ModuleController.Instance.GetModule(Setting_ModuleId, Setting_TabId, false);
                    }
                    else
                    {
                        // ModuleContext.Configuration is the rendering module itself, so no lookup
                        // is needed.
                        _MainModule = ModuleContext.Configuration;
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
                    // An empty settings table is fetched again on each read.
                    _MainSettings = MainModule.ModuleSettings;
                }

                return _MainSettings;
            }
        }







        /// <summary>
        /// 模块 语言文件 路径
        /// </summary>
        public string ModuleResourceFile { get; set; }

        /// <summary>
        /// 当前页面或者模块语言
        /// </summary>
        /// <returns></returns>
        public string Language
        {
            get
            {
                // A language value in the request wins; otherwise the tab's culture code is used,
                // with the portal default passed through OrThis. TinymceLang reads this property
                // several times.
                return GetValue("language", ModuleContext.PortalSettings.ActiveTab.CultureCode.OrThis(ModuleContext.PortalSettings.DefaultLanguage));
            }
        }


        /// <summary>
        /// 获取当前模块语言
        /// </summary>
        /// <param name="LanguageText">英文文本，自动生成Key</param>
        /// <returns></returns>
        public string Lang(string LanguageText)
        {
            // The key is derived from the text by StringToAZ09, or is empty if that yields null.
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
            // LocalResourceFile comes from the DNN helper base class.
            return GetLang(LKey, LanguageText, this.LocalResourceFile);
        }

        /// <summary>
        /// 获取全局模块语言
        /// </summary>
        /// <param name="LanguageText">英文文本，自动生成Key</param>
        /// <returns></returns>
        public string GLang(string LanguageText)
        {
            var LKey = LanguageText.StringToAZ09() ?? "";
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
            // Uses the module-wide resource file set in the constructor.
            return GetLang(LKey, LanguageText, this.ModuleResourceFile);
        }


        private string GetLang(string LKey, string LanguageText, string ResourceFilePath)
        {
            // A key with no dot, or whose first dot is at index 0, gets .Lang appended; Title
            // becomes Title.Lang while Form.Title is kept.
            if (LKey.IndexOf(".", StringComparison.Ordinal) < 1)
            {
                LKey = LKey + ".Lang";
            }
            string Text = Localization.GetString(LKey, ResourceFilePath);
            // Any empty lookup, whatever the key's suffix, falls back to LanguageText and saves it
            // to the resource file.
            if (Text.IsNullOrEmpty())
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
            // Runs one blocking iteration. Inside it the resource path is mapped through the
            // view's HttpContext and the folder is created if needed, then the entry is saved
            // under the current UI culture.
            Parallel.For(0, 1, x =>
            {
                var resourceDir = ViewContext.HttpContext.Server.MapPath(ResourceFilePath).GetFileInfo().Directory;
                if (resourceDir.Exists == false)
                {
                    resourceDir.Create();
                }
                LocalizationProvider.Instance.SaveString(key, value, ResourceFilePath, _Language, ModuleContext.PortalSettings, LocalizationProvider.CustomizedLocale.None, true, true);

            });
        }


        /// <summary>
        /// TinyMCE 语言包
        /// </summary>
        /// <returns></returns>
        public string TinymceLang()
        {
            // English is the default and is kept when Language is empty or is en-us in any letter
            // case.
            var LangName = "en-us";
            if (!string.IsNullOrEmpty(Language) && Language.ToLower() != "en-us")
            {
                // The file for the full culture name is tried first.
                string file = ModulePath + "Resources/pear/modules/tinymce/tinymce/langs/" + Language + ".js";
                if (System.IO.File.Exists(ViewContext.HttpContext.Server.MapPath(file)))
                {
                    LangName = Language;
                }
                else
                {
                    // Otherwise the part before the first hyphen is tried. For zh-CN, zh-CN.js is
                    // checked, then zh.js, and en-us is returned if neither exists.
                    if (Language.IndexOf("-") >= 0)
                    {
                        var code = Language.Remove(Language.IndexOf("-"));
                        file = ModulePath + "Resources/pear/modules/tinymce/tinymce/langs/" + code + ".js";
                        if (System.IO.File.Exists(ViewContext.HttpContext.Server.MapPath(file)))
                        {
                            LangName = code;
                        }
                    }
                }
            }
            return LangName;
        }


    }
}
