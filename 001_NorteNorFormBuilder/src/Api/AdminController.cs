/*
 * Web API controller behind ApiAuthorize that exposes the active module's settings table and
 * caches it in a field after the first non-empty read.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Http;
using DotNetNuke.Web.Api;
using NorteNor.FormBuilder.Api;

namespace NorteNor.FormBuilder.Api
{
    /// <summary>
    /// Admin Api Controller
    /// </summary>
    [ApiAuthorize()]
    public class AdminController : ApiControllerBase
    {
        System.Collections.Hashtable _ModuleSettings;
        public System.Collections.Hashtable ModuleSettings
        {
            get
            {
                // The table is re-read when the cache is null or empty, so an empty settings table
                // is fetched again on each access.
                if (_ModuleSettings == null || _ModuleSettings.Count <= 0)
                {
                    _ModuleSettings = ActiveModule.ModuleSettings;
                }
                return _ModuleSettings;
            }
        }
        public AdminController()
        {

        }
    }
}
