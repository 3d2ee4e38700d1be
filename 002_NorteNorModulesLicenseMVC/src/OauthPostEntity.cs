/*
 * Carries the identifying values for a license request: module, platform version, domain, host and
 * portal identifiers, and the portal name.
 */
using System;

namespace NorteNor.Modules.LicenseMVC
{
    /// <summary>
    /// 提交授权服务器的参数
    /// </summary>
    [Serializable]
    public class OauthPostEntity
    {
        public string ModuleName { get; set; }
        public string DNNVersion { get; set; }
        public string Domain { get; set; }
        public string HostGUID { get; set; }
        public string PortalName { get; set; }
        public string PortalGUID { get; set; }
    }
}
