/*
 * Authorizes Web API requests and turns action exceptions into JSON replies. A request passes only
 * if its thread identity is authenticated. A non-superuser must also have module access at
 * AccessLevel and PermissionKey for the module found on the request. Last, the identity's
 * authentication type must appear in the parsed AuthTypes list, or in the shared default list when
 * that parse is empty. As an exception filter, it replaces the response of any failed action with
 * a RESTfulResult body marked unsuccessful.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.Filters;
using DotNetNuke.Common;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Users;
using DotNetNuke.Framework;
using DotNetNuke.Instrumentation;
using DotNetNuke.Security;
using DotNetNuke.Security.Permissions;
using DotNetNuke.Web.Api;

namespace NorteNor.FormBuilder
{
    /// <summary>
    /// Indicates that a Web API controller or method requires a certain permission in order to be executed.
    /// </summary>
    public class ApiAuthorizeAttribute : AuthorizeAttributeBase, IOverrideDefaultAuthLevel, IExceptionFilter
    {
        /// <summary>
        /// Process-wide list, shared by every instance and filled only through
        /// AppendToDefaultAuthTypes. IsAuthorized consults it only when this instance's parsed
        /// AuthTypes list is empty.
        /// </summary>
        private static readonly List<string> DefaultAuthTypes = new List<string>();
        private static readonly string[] EmptyArray = new string[0];

        private string _authTypes;

        /// <summary>
        /// Parsed copy of _authTypes, kept in step by the AuthTypes setter, so IsAuthorized never
        /// re-splits the string per request.
        /// </summary>
        private string[] _authTypesSplit = new string[0];

        private UserInfo _currentUser;

        /// <summary>
        /// A bare [ApiAuthorize] binds here, because C# prefers the overload that needs no omitted
        /// optional arguments. That gives ControllerType View, whereas the other constructor
        /// defaults to Api.
        /// </summary>
        public ApiAuthorizeAttribute()
        {
            AuthTypes = "JWT,Forms";
            AccessLevel = SecurityAccessLevel.Edit;
            ControllerType = ControllerType.View;
            PermissionKey = "EDIT";
        }

        public ApiAuthorizeAttribute(SecurityAccessLevel _AccessLevel = SecurityAccessLevel.Edit, ControllerType _Type = ControllerType.Api, string _PermissionKey = "EDIT")
        {
            AuthTypes = "JWT,Forms";
            AccessLevel = _AccessLevel;
            ControllerType = _Type;
            PermissionKey = _PermissionKey;
        }

        /// <summary>
        /// Authentication type(s) of access. Example: "JWT,Basic,AuthOther"
        /// </summary>
        public string AuthTypes
        {
            get => _authTypes;
            set
            {
                _authTypes = value;
                // Null or empty input yields the empty array, which sends IsAuthorized to
                // DefaultAuthTypes instead.
                _authTypesSplit = SplitString(_authTypes);
            }
        }

        public ControllerType ControllerType { get; set; }

        public SecurityAccessLevel AccessLevel { get; set; }

        public string PermissionKey { get; set; }

        private UserInfo currentUser
        {
            get
            {
                // Fetches the current user on every read. The backing field is not used: the
                // attribute is shared by concurrent requests.
                return ServiceLocator<IUserController, UserController>.Instance.GetCurrentUserInfo();
            }
            set => _currentUser = value;
        }

        /// <summary>
        /// Authorization rule of access. Used to determine and authorize the request.
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public override bool IsAuthorized(AuthFilterContext context)
        {
            Requires.NotNull("context", context);

            IIdentity identity = Thread.CurrentPrincipal.Identity;

            if (!identity.IsAuthenticated)
            {
                return false;
            }

            // Superusers skip the module permission check but still go through the
            // authentication-type check below.
            if (!currentUser.IsSuperUser)
            {
                var _Module = context.ActionContext.Request.FindModuleInfo();
                // A request with no resolvable module, or a ModuleID of zero or less, sets a
                // failure message and is rejected, even for an authenticated user.
                if (_Module != null && _Module.ModuleID > 0)
                {
                    if (!HasModuleAccess(_Module))
                    {
                        return false;
                    }
                }
                else
                {
                    context.AuthFailureMessage = "Module not found!"; context.HandleUnauthorizedRequest();
                    return false;
                }
            }

            // An identity with a null or blank authentication type passes outright. Otherwise the
            // match is exact and case-sensitive: with the defaults, "Forms" passes and "forms" or
            // "Basic" fail.
            string curAuthType = (identity.AuthenticationType ?? string.Empty).Trim();
            if (curAuthType.Length > 0)
            {
                // Temp fix for issue with concurrent request list being empty
                if (_authTypesSplit.Any())
                {
                    return _authTypesSplit.Contains(curAuthType);
                }

                return DefaultAuthTypes.Contains(curAuthType);
            }

            return true;
        }

        /// <summary>
        /// Null or empty values are ignored and others are trimmed. Duplicates are not filtered
        /// out.
        /// </summary>
        internal static void AppendToDefaultAuthTypes(string authType)
        {
            if (!string.IsNullOrEmpty(authType))
            {
                DefaultAuthTypes.Add(authType.Trim());
            }
        }

        /// <summary>
        /// Example: " JWT, ,Forms," splits into "JWT", " ", "Forms"; trimming and the Where drop
        /// the blank entry, leaving ["JWT","Forms"].
        /// </summary>
        private static string[] SplitString(string original)
        {
            if (string.IsNullOrEmpty(original))
            {
                return EmptyArray;
            }

            return original
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim())
                .Where(s => !string.IsNullOrEmpty(s))
                .ToArray();
        }

        /// <summary>
        /// Delegates to DNN's module permission check using this attribute's AccessLevel and
        /// PermissionKey.
        /// </summary>
        protected bool HasModuleAccess(ModuleInfo _module)
        {
            return ModulePermissionController.HasModuleAccess(AccessLevel, PermissionKey, _module);
        }

        private bool HasAdmin(UserInfo user)
        {
            return user.UserID > 0 && (user.IsSuperUser || user.IsInRole("Administrators"));
        }

        /// <summary>
        /// The inner exception's message is preferred when there is one. Both the HTTP status and
        /// the body code are 200, so clients must read the success flag to detect the failure.
        /// </summary>
        public Task ExecuteExceptionFilterAsync(HttpActionExecutedContext actionExecutedContext, CancellationToken cancellationToken)
        {
            Exception ex = actionExecutedContext.Exception.InnerException ?? actionExecutedContext.Exception;
            return Task.Run(() =>
            {
                actionExecutedContext.Response = new HttpResponseMessage
                {
                    Content = new StringContent(Json.ToJson(new RESTfulResult
                    {
                        code = (int)HttpStatusCode.OK,
                        success = false,
                        msg = ex.Message,
                    })),
                    StatusCode = HttpStatusCode.OK,
                };
            });
        }
    }
}
