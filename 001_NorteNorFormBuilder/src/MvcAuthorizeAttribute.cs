/*
 * MVC authorization filter for DNN module controllers. After the base authorization runs, a user
 * passes as a superuser or member of the Administrators role, or through module permission at
 * AccessLevel and PermissionKey on the controller's module. A failed check is handled by
 * ControllerType. Api gets HandleUnauthorizedRequest. Otherwise an anonymous user is redirected to
 * the DNN login with a return URL, and a signed-in user to the Admin controller's Page401 action.
 */
using System;
using System.Threading;
using System.Web;
using System.Web.Mvc;
using DotNetNuke.Common;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Users;
using DotNetNuke.Framework;
using DotNetNuke.Instrumentation;
using DotNetNuke.Security;
using DotNetNuke.Security.Permissions;
using DotNetNuke.Web.Mvc.Framework.ActionFilters;
using DotNetNuke.Web.Mvc.Framework.Controllers;

namespace NorteNor.FormBuilder
{
    public class MvcAuthorizeAttribute : AuthorizeAttributeBase
    {
        /// <summary>
        /// A bare [MvcAuthorize] binds to this constructor, giving ControllerType View. The other
        /// constructor defaults to Api, which changes how a failed check responds.
        /// </summary>
        public MvcAuthorizeAttribute()
        {
            AccessLevel = SecurityAccessLevel.Edit;
            ControllerType = ControllerType.View;
            PermissionKey = "EDIT";
        }
        public MvcAuthorizeAttribute(SecurityAccessLevel _AccessLevel = SecurityAccessLevel.Edit, ControllerType _Type = ControllerType.Api, string _PermissionKey = "EDIT")
        {
            AccessLevel = _AccessLevel;
            ControllerType = _Type;
            PermissionKey = _PermissionKey;
        }

        /// <summary>
        /// 控制器请求类型
        /// </summary>
        public ControllerType ControllerType { get; set; }
        /// <summary>
        /// 权限访问等级
        /// </summary>
        public SecurityAccessLevel AccessLevel { get; set; }
        /// <summary>
        /// 授权Key
        /// EDIT=编辑权限
        /// </summary>
        public string PermissionKey { get; set; }
        public override void OnAuthorization(AuthorizationContext filterContext)
        {
            // Any controller that is not a DnnController throws before any check runs.
            var dnnController = filterContext.Controller as DnnController;
            var _HttpContext = filterContext.Controller.ControllerContext.HttpContext;
            if (dnnController == null)
            {
                throw new InvalidOperationException("This attribute can only be applied to Controllers that implement IDnnController");
            }

            // The URL helper is this request's own: the attribute instance is shared by concurrent requests.
            var _DnnUrl = new ModuleUrlHelper(filterContext.RequestContext, dnnController);

            // The base authorization runs before the custom permission check.
            base.OnAuthorization(filterContext);
            if (!this.HasPowerAccess(filterContext))
            {
                //是ajax请求=Json返回异常、其它==跳转到DNN登录界面
                if (ControllerType == ControllerType.Api)
                {
                    this.HandleUnauthorizedRequest(filterContext);
                }
                else if (!Thread.CurrentPrincipal.Identity.IsAuthenticated)
                {
                    // The current raw URL is URL-encoded and passed as the return target, and the
                    // redirect ends the response.
                    _HttpContext.Response.Redirect(Globals.LoginURL(HttpUtility.UrlEncode(_HttpContext.Request.RawUrl), true), true);
                }
                else
                {
                    _HttpContext.Response.Redirect(_DnnUrl.Action("Page401", "Admin"), true);//DNN_无权限页面
                }
            }
        }

        protected bool HasModuleAccess(ModuleInfo _module)
        {
            return ModulePermissionController.HasModuleAccess(this.AccessLevel, this.PermissionKey, _module);
        }

        protected bool HasPowerAccess(AuthorizationContext filterContext)
        {
            // OnAuthorization has already thrown for non-DnnController types, so this cast is not
            // null on that path.
            var dnnController = filterContext.Controller as DnnController;
            // Check if admin
            if (HasAdmin(dnnController.ModuleContext.PortalSettings.UserInfo)) return true;
            // Check if have permission
            if (HasModuleAccess(dnnController.ModuleContext.Configuration)) return true;

            return false;
        }

        protected bool HasAdmin(UserInfo user)
        {
            // A user id of zero or less never counts as admin, whatever the user's flags or roles.
            return user.UserID > 0 && (user.IsSuperUser || user.IsInRole("Administrators"));
        }
    }
}
