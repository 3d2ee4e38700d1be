// Stand-in for DotNetNuke: MVC action filters for modules (authorization, errors, anti-forgery), only the members the module calls.
using System;
using System.Web.Helpers;
using System.Web.Mvc;
using DotNetNuke.Security;
using DotNetNuke.Security.Permissions;
using DotNetNuke.Services.Exceptions;
using DotNetNuke.Web.Mvc.Framework.Controllers;

namespace DotNetNuke.Web.Mvc.Framework.ActionFilters
{
    /// <summary>
    /// One per scope: an attribute on an action replaces the same attribute on its controller.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public abstract class AuthorizeAttributeBase : FilterAttribute, IAuthorizationFilter
    {
        public virtual void OnAuthorization(AuthorizationContext filterContext)
        {
            if (!IsAuthorized(filterContext))
            {
                HandleUnauthorizedRequest(filterContext);
            }
        }

        protected virtual bool IsAuthorized(AuthorizationContext filterContext)
        {
            return true;
        }

        protected void HandleUnauthorizedRequest(AuthorizationContext filterContext)
        {
            filterContext.Result = new HttpUnauthorizedResult();
        }
    }

    /// <summary>
    /// Lets the request through when the current user has AccessLevel on the controller's module.
    /// </summary>
    public class DnnModuleAuthorizeAttribute : AuthorizeAttributeBase
    {
        public DnnModuleAuthorizeAttribute()
        {
            AccessLevel = SecurityAccessLevel.View;
        }

        public SecurityAccessLevel AccessLevel { get; set; }

        protected override bool IsAuthorized(AuthorizationContext filterContext)
        {
            var controller = filterContext.Controller as IDnnController;
            return ModulePermissionController.HasModuleAccess(AccessLevel, null, controller?.ModuleContext.Configuration);
        }
    }

    /// <summary>
    /// Logs an action's exception, then handles it as HandleErrorAttribute does.
    /// </summary>
    public class DnnHandleErrorAttribute : HandleErrorAttribute
    {
        public override void OnException(ExceptionContext filterContext)
        {
            if (!filterContext.ExceptionHandled)
            {
                LogException(filterContext.Exception);
            }
            base.OnException(filterContext);
        }

        protected virtual void LogException(Exception exception)
        {
            Exceptions.LogException(exception);
        }
    }

    /// <summary>
    /// Checks the ASP.NET anti-forgery cookie and form token of the request.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public class ValidateAntiForgeryTokenAttribute : FilterAttribute, IAuthorizationFilter
    {
        public void OnAuthorization(AuthorizationContext filterContext)
        {
            AntiForgery.Validate();
        }
    }
}
