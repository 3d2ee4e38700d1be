/*
 * Base control for the form module that resolves localized text, loads site settings and adds CSS
 * and script includes to the page. GetLang looks text up by key and falls back to the supplied
 * text. For keys it has to finish with ".Lang", it also writes that fallback into the resource
 * file through SetLang, so missing entries get created the first time they are asked for.
 * BindResources routes each resource to BindStyleFile or BindJavaScriptFile by suffix. Both record
 * the resource name in the request's Context.Items, so each name is added only once per request.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using NorteNor.Modules.LicenseMVC;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Framework;
using DotNetNuke.Services.Localization;

namespace NorteNor.FormBuilder
{
    public class ModuleBase : AuthorizationBase
    {
        /// <summary>
        /// SiteSetting
        /// </summary>
        private IDictionary _SiteSettings = new Dictionary<string, string>();
        /// <summary>
        /// Loaded lazily from the portal settings of PortalId, and fetched again on any read while
        /// the dictionary is null or empty.
        /// </summary>
        public IDictionary SiteSettings
        {
            get
            {
                if (_SiteSettings==null || _SiteSettings.Count<=0)
                {
                    _SiteSettings = ServiceLocator<IPortalController, PortalController>.Instance.GetPortalSettings(PortalId);
                }
                return _SiteSettings;
            }
        }

        /// <summary>
        /// 资源文件
        /// </summary>
        public string ModuleResourceFile { get; set; }


        /// <summary>
        /// 语言包
        /// </summary>
        public string Language => Request.GetValue("language", ModuleContext.PortalSettings.ActiveTab.CultureCode.OrThis(ModuleContext.PortalSettings.DefaultLanguage), true);

        /// <summary>
        /// 本地资源
        /// </summary>
        /// <param name="LanguageText"></param>
        /// <returns></returns>
        public string Lang(string LanguageText)
        {
            // The key is derived from the text itself and a null result becomes an empty key; both
            // forms resolve against LocalResourceFile.
            string LKey = LanguageText.StringToAZ09() ?? "";
            return Lang(LKey, LanguageText);
        }

        public string Lang(string LKey, string LanguageText)
        {
            return GetLang(LKey, LanguageText, LocalResourceFile);
        }

        /// <summary>
        /// 全局资源 - 存储到模块的资源文件里
        /// </summary>
        public string GLang(string LanguageText)
        {
            var LKey = LanguageText.StringToAZ09() ?? "";
            return GLang(LKey, LanguageText);
        }

        public string GLang(string LKey, string LanguageText)
        {
            // Same lookup as Lang, but against ModuleResourceFile, so the property must be set
            // before these overloads are used.
            return GetLang(LKey, LanguageText, this.ModuleResourceFile);
        }

        /// <summary>
        /// 系统公共资源(SharedResourceFile)
        /// </summary>
        public string SharedLang(string LKey, string LanguageText = "")
        {
            // Appending ".Text" means GetLang keeps the key as given and never writes a missing
            // entry back to the shared file.
            return GetLang(LKey + ".Text", LanguageText, Localization.SharedResourceFile);
        }


        /// <summary>
        /// 系统公共资源(GlobalResourceFile)
        /// </summary>
        public string GlobalLang(string LKey, string LanguageText = "")
        {
            return GetLang(LKey + ".Text", LanguageText, Localization.GlobalResourceFile);
        }


        /// <summary>
        /// Resolves text from ResourceFilePath and, for auto-suffixed keys only, creates the
        /// missing entry using LanguageText.
        /// </summary>
        private string GetLang(string LKey, string LanguageText, string ResourceFilePath)
        {
            // A key with no dot, or with its only dot at position 0, gets ".Lang" appended, e.g.
            // "Submit" becomes "Submit.Lang" while "Form.Text" stays unchanged; an empty key
            // becomes ".Lang".
            if (LKey.IndexOf(".") < 1)
            {
                LKey = LKey + ".Lang";
            }
            string text = Localization.GetString(LKey, ResourceFilePath);
            // Only ".Lang" keys fall back and are saved, so explicitly named keys such as "X.Text"
            // return whatever the lookup returned.
            if (StringExtensions.IsNullOrEmpty(text) && LKey.EndsWith(".Lang"))
            {
                text = LanguageText;
                SetLang(LKey, LanguageText, ResourceFilePath);
            }
            return text;
        }

        /// <summary>
        /// Saves the string under the current UI culture, creating the resource file's directory
        /// first if it does not exist.
        /// </summary>
        private void SetLang(string key, string value, string ResourceFilePath)
        {
            // The culture the text was looked up in, which the site has checked; not the raw request value.
            string _Language = System.Globalization.CultureInfo.CurrentUICulture.Name;
            // Parallel.For over the single index 0 runs the body once and returns only after it
            // has finished.
            Parallel.For(0, 1, x =>
            {
                var folder = this.Server.MapPath(ResourceFilePath).GetFileInfo().Directory;
                if (!folder.Exists)
                {
                    folder.Create();
                }
                LocalizationProvider.Instance.SaveString(key, value, ResourceFilePath, _Language, this.ModuleContext.PortalSettings, LocalizationProvider.CustomizedLocale.None, true, true);
            });
        }

        /// <summary>
        /// 批量绑定资源样式
        /// </summary>
        public void BindResources(List<ResourceEntity> Resources, int Priority = 100, bool Async = false)
        {
            // Each accepted item increments Priority even when its suffix is neither "css" nor
            // "js". Async items get 300 added on top, e.g. a start of 100 with Async gives 400,
            // 401, 402.
            if (Resources != null && Resources.Count > 0)
            {
                foreach (var item in Resources)
                {
                    if (item != null && !item.Resource.IsNullOrWhiteSpace())
                    {
                        // Without an explicit Name, the file name of the mapped resource path
                        // serves as the dedupe name.
                        var Name = !String.IsNullOrEmpty(item.Name) ? item.Name : Path.GetFileName(this.Context.Server.MapPath(item.Resource));
                        var Prio = Async ? 300 + Priority : Priority;
                        // Suffix matching is exact and case-sensitive, so "CSS" or ".js" is
                        // skipped.
                        if (item.Suffix == "css")
                        {
                            BindStyleFile(Name, item.Resource, Prio, Async);
                        }
                        else if (item.Suffix == "js")
                        {
                            BindJavaScriptFile(Name, item.Resource, Prio, Async);
                        }
                        Priority++;
                    }
                }
            }
        }


        /// <summary>
        /// 样式
        /// </summary>
        public void BindStyleFile(string Name, string FilePath, int priority = 50, bool Async = false)
        {
            // Context.Items acts as a per-request "already added" set keyed by Name. It is only
            // marked when the ClientResourceIncludes control exists, so a page without it gets
            // nothing and no mark.
            if (this.Context.Items[Name] == null)
            {
                var page = this.Page;
                var headControl = page.FindControl("ClientResourceIncludes");
                if (headControl != null)
                {
                    var include = new DotNetNuke.Web.Client.ClientResourceManagement.DnnCssInclude
                    {
                        ForceProvider = "DnnPageHeaderProvider",
                        Priority = priority,
                        FilePath = FilePath,
                        Name = Name
                    };
                    //关键样式Critical-CSS, 支持非阻塞加载样式
                    if (Async)
                    {
                        // The stylesheet loads with media "none", so it does not block rendering;
                        // onload then copies the title "all" into media, which applies it.
                        include.HtmlAttributes.Add("media", "none");
                        include.HtmlAttributes.Add("title", "all");
                        include.HtmlAttributes.Add("onload", "this.media=this.title");
                    }

                    //加入
                    headControl.Controls.Add(include);

                    //已经加载过了
                    this.Context.Items.Add(Name, "true");
                }
            }
        }

        /// <summary>
        /// 脚本
        /// </summary>
        public void BindJavaScriptFile(string Name, string FilePath, int priority = 50, bool Async = false)
        {
            if (this.Context.Items[Name] == null)
            {
                var page = this.Page;

                var headControl = page.FindControl("ClientResourceIncludes");

                if (headControl != null)
                {
                    //Async
                    if (Name == "google.recaptcha" & Async)
                    {
                        GoogleRecaptchaAsync(FilePath);
                    }
                    else
                    {
                        var include = new DotNetNuke.Web.Client.ClientResourceManagement.DnnJsInclude
                        {
                            ForceProvider = Async == true ? "DnnFormBottomProvider" : "DnnBodyProvider",
                            Priority = priority,
                            FilePath = FilePath,
                            Name = Name
                        };
                        //脚本文件异步加载：HTML5 标准允许给 <script> 标签设置 async（异步）属性
                        if (Async)
                        {
                            include.HtmlAttributes.Add("async", "async");
                        }
                        //加入
                        headControl.Controls.Add(include);
                    }

                    //已经加载过了
                    this.Context.Items.Add(Name, "true");
                }
            }
        }

        /// <summary>
        /// 用户首次点击或滚动页面时再加载谷歌验证码脚本
        /// </summary>
        private void GoogleRecaptchaAsync(string ApiUrl)
        {
            // Emits an inline script that waits for the first trusted click or scroll. It then
            // appends a script tag for ApiUrl and removes both listeners, so the API loads at most
            // once per page view.
            var builder = new StringBuilder();
            builder.Append("<script async>").AppendLine();
            builder.Append("var LoadGoogleRecaptchaApi = function (event) {").AppendLine();
            builder.Append(" if (event.isTrusted) {").AppendLine();
            builder.Append("     var recaptcha = document.createElement('script');").AppendLine();
            builder.Append("     recaptcha.type = 'text/javascript';").AppendLine();
            builder.Append("     recaptcha.async = true;").AppendLine();
            // The URL is JavaScript-string encoded because it is placed inside a single-quoted JS
            // literal.
            builder.AppendFormat("     recaptcha.src = '{0}';", System.Web.HttpUtility.JavaScriptStringEncode(ApiUrl)).AppendLine();
            builder.Append("     document.getElementsByTagName('body')[0].appendChild(recaptcha);").AppendLine();

            builder.Append("             ['click', 'scroll'].forEach(function (e) {").AppendLine();
            builder.Append("                document.removeEventListener(e, LoadGoogleRecaptchaApi)").AppendLine();
            builder.Append("            });").AppendLine();
            builder.Append("        }").AppendLine();
            builder.Append("    };").AppendLine();
            builder.Append("    ['click', 'scroll'].forEach(function (e) {").AppendLine();
            builder.Append("        document.addEventListener(e, LoadGoogleRecaptchaApi);").AppendLine();
            builder.Append("    });").AppendLine();
            builder.Append("</script>").AppendLine();
            // Registered under this control's type and the key "RecaptchaAsync", so ASP.NET drops
            // a second registration with the same type and key.
            this.Page.ClientScript.RegisterClientScriptBlock(this.GetType(), "RecaptchaAsync", builder.ToString());
        }
    }
}
