// Stand-in for DotNetNuke: the Web API module controller base and the request's module lookup, only the members the module calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Users;

namespace DotNetNuke.Web.Api
{
    public abstract class DnnApiController : ApiController
    {
        private ModuleInfo _activeModule;
        private PortalSettings _portalSettings;

        /// <summary>
        /// The module the request names (null when it names none).
        /// </summary>
        public ModuleInfo ActiveModule => _activeModule ?? (_activeModule = Request.FindModuleInfo());

        public PortalSettings PortalSettings => _portalSettings ?? (_portalSettings = PortalController.Instance.GetCurrentPortalSettings());

        public UserInfo UserInfo => UserController.Instance.GetCurrentUserInfo();
    }

    public static class ModuleRequestExtensions
    {
        /// <summary>
        /// The module from the "moduleid"/"tabid" query values or the ModuleId/TabId headers; null when none is named.
        /// </summary>
        public static ModuleInfo FindModuleInfo(this HttpRequestMessage request)
        {
            int moduleId = ReadId(request, "moduleid");
            return moduleId > 0 ? ModuleController.Instance.GetModule(moduleId, ReadId(request, "tabid"), false) : null;
        }

        private static int ReadId(HttpRequestMessage request, string name)
        {
            string value = request.GetQueryNameValuePairs().FirstOrDefault(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
            IEnumerable<string> headerValues;
            if (value == null && request.Headers.TryGetValues(name, out headerValues))
            {
                value = headerValues.FirstOrDefault();
            }
            int id;
            return int.TryParse(value, out id) ? id : -1;
        }
    }
}
