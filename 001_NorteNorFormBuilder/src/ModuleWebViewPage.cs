/*
 * Serves as the base page for this module's Razor views. InitHelpers puts a ModuleHelper in the
 * hidden Dnn property and adds a ModuleUrlHelper as DnnUrl. ModulePath, ModuleId, PortalId and
 * HasEdit all read through those two helpers, so they work only after InitHelpers has run. The
 * page also renders shared field-control partials by type, reads request values, and loads the
 * portal settings lazily.
 */
using DotNetNuke.Entities.Portals;
using DotNetNuke.Framework;
using DotNetNuke.Web.Mvc.Framework;
using DotNetNuke.Web.Mvc.Helpers;
using Mapster;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web.Mvc;
using System.Web.WebPages;

namespace NorteNor.FormBuilder
{
    public abstract class ModuleWebViewPage<TModel> : DnnWebViewPage<TModel>
    {
        public ModuleWebViewPage()
        {
            // Every page built through this constructor starts with the trial flag on.
            IsTrialBuild = true;
        }
        public bool IsTrialBuild { get; set; }
        public readonly String TrialBuildUrl = "http://www.vendor.example/Store/tabid/58/ProductID/1660/Default.aspx";

        /// <summary>
        /// Url辅助类
        /// </summary>
        public ModuleUrlHelper DnnUrl { get; set; }

        /// <summary>
        /// Hides the base Dnn property with the module's own helper type; code that reaches the
        /// page through the base type still sees the base property.
        /// </summary>
        new public ModuleHelper<TModel> Dnn { get; set; }

        /// <summary>
        /// 模块相对路径
        /// </summary>
        public string ModulePath => DnnUrl.ModulePath;
        public int ModuleId => Dnn.ActiveModule.ModuleID;
        public int PortalId => Dnn.ActiveModule.PortalID;


        /// <summary>
        /// Requires a signed-in user (UserID above 0) and edit access to the active module.
        /// </summary>
        public bool HasEdit => Dnn.User.UserID > 0 && DotNetNuke.Security.Permissions.ModulePermissionController.HasModuleAccess(DotNetNuke.Security.SecurityAccessLevel.Edit, "EDIT", Dnn.ActiveModule);

        /// <summary>
        /// 初始化模块辅助类
        /// </summary>
        public override void InitHelpers()
        {
            base.InitHelpers();
            DnnUrl = new ModuleUrlHelper(ViewContext);
            Dnn = new ModuleHelper<TModel>(ViewContext, this);
        }

        /// <summary>
        /// 生成分部视图
        /// </summary>
        /// <param name="Name">请求名称</param>
        /// <param name="Title">标签名称</param>
        /// <param name="FieldType">文本框类型</param>
        public MvcHtmlString PartialControl(string Name, string Title, string FieldType = "string", object Parameters = null)
        {
            var FieldItem = new PostFieldModel();
            if (Parameters != null)
                FieldItem = Parameters.Adapt<PostFieldModel>();

            FieldItem.Name = Name;
            FieldItem.Title = Title;
            FieldItem.Type = FieldType;

            // The field type picks the file, so PartialControl("Email", "E-mail", "text") renders
            // Views/Shared/Controls/text.cshtml under ModulePath.
            return Html.Partial($"{ModulePath}Views/Shared/Controls/{FieldType}.cshtml", FieldItem, this.ViewData);
        }

        /// <summary>
        /// 生成分部视图
        /// </summary>
        /// <param name="FieldItem">表单项</param>
        public MvcHtmlString PartialControl(PostFieldModel FieldItem)
        {
            return Html.Partial($"{ModulePath}Views/Shared/Controls/{FieldItem.Type}.cshtml", FieldItem, this.ViewData);
        }
        /// <summary>
        /// 导航参数
        /// </summary>
        public string NavQuery(string Name = "n") => GetValue<string>(Name, "").ToLower();
        public T GetValue<T>(string Name, T errorReturn, bool IsLostHTML = true) => Context.Request.GetValue<T>(Name, errorReturn, IsLostHTML);
        public string GetRequestQuery()
        {
            var list = new Dictionary<string, string>();
            foreach (var item in Context.Request.QueryString.Keys)
            {
                // Appending "" turns a null key into an empty string, so null and blank keys are
                // skipped.
                if (!string.IsNullOrWhiteSpace(item+""))
                    list.Set(item, Context.Request.QueryString[item+""]);
            }
            // Form keys are handled after query-string keys, so for a name in both, the form value
            // is the one Set applies last.
            foreach (var item in Context.Request.Form.Keys)
            {
                if (!string.IsNullOrWhiteSpace(item + ""))
                    list.Set(item, Context.Request.Form[item + ""]);
            }
            return list.ToJson();
        }

        IDictionary _SiteSettings = new Dictionary<string, string>();
        public IDictionary SiteSettings
        {
            get
            {
                // Also re-fetched when the cached dictionary is empty, so a portal with no
                // settings is queried again on each read.
                if (_SiteSettings == null || _SiteSettings.Count <= 0)
                    _SiteSettings = ServiceLocator<IPortalController, PortalController>.Instance.GetPortalSettings(this.PortalId);
                return _SiteSettings;
            }
        }
    }
}
