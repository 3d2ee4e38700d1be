/*
 * Registers the module's Web API route "{controller}/{action}" under the "NorteNor_FormBuilder"
 * module folder, limited to controllers in this namespace.
 */
using DotNetNuke.Web.Api;
using System.Collections.Generic;
using System.Web.Http;

namespace NorteNor.FormBuilder.Api
{
    /// <summary>
    /// ServiceRouteMapper
    /// </summary>
    public class ServiceRouteMapper : IServiceRouteMapper
    {
        /// <summary>
        /// mapRouteManager
        /// </summary>
        public void RegisterRoutes(IMapRoute mapRouteManager)
        {
            // Changes the process-wide Web API configuration: JSON output skips reference loops,
            // and with the XML formatter removed, responses come back as JSON.
            GlobalConfiguration.Configuration.Formatters.JsonFormatter.SerializerSettings.ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore;
            GlobalConfiguration.Configuration.Formatters.Remove(GlobalConfiguration.Configuration.Formatters.XmlFormatter);
            mapRouteManager.MapHttpRoute("NorteNor_FormBuilder", "market-api-default", "{controller}/{action}", new[] { this.GetType().Namespace });
        }
    }
}
