// Stand-in for ClientDependency.Core (shipped with DotNetNuke): URL resolving on HttpContextBase, only the member the module calls.
using System.Web;

namespace ClientDependency.Core
{
    public static class HttpContextBaseExtensions
    {
        /// <summary>
        /// Makes an app-relative "~/" path absolute; other paths are returned as they are.
        /// </summary>
        public static string ResolveUrl(this HttpContextBase http, string relativeUrl)
        {
            if (relativeUrl == null || !relativeUrl.StartsWith("~"))
            {
                return relativeUrl;
            }
            return VirtualPathUtility.ToAbsolute(relativeUrl, http.Request.ApplicationPath ?? "/");
        }
    }
}
