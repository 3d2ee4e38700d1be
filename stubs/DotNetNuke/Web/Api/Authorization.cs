// Stand-in for DotNetNuke: Web API authorization filter base, only the members the module calls.
using System.Net;
using System.Net.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;

namespace DotNetNuke.Web.Api
{
    /// <summary>
    /// Marks an authorization filter that sets its own access level.
    /// </summary>
    public interface IOverrideDefaultAuthLevel
    {
    }

    public class AuthFilterContext
    {
        public AuthFilterContext(HttpActionContext actionContext, string authFailureMessage)
        {
            ActionContext = actionContext;
            AuthFailureMessage = authFailureMessage;
        }

        public HttpActionContext ActionContext { get; private set; }

        public string AuthFailureMessage { get; set; }

        /// <summary>
        /// Answers the request with 401 and AuthFailureMessage.
        /// </summary>
        public virtual void HandleUnauthorizedRequest()
        {
            ActionContext.Response = ActionContext.Request.CreateErrorResponse(HttpStatusCode.Unauthorized, AuthFailureMessage);
        }
    }

    public abstract class AuthorizeAttributeBase : AuthorizationFilterAttribute
    {
        public abstract bool IsAuthorized(AuthFilterContext context);

        public override void OnAuthorization(HttpActionContext actionContext)
        {
            var context = new AuthFilterContext(actionContext, "Authorization has been denied for this request.");
            if (!IsAuthorized(context))
            {
                context.HandleUnauthorizedRequest();
            }
        }
    }
}
