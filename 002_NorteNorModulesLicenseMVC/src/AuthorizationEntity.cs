/*
 * Holds one license record: the module, site and portal identifiers, the authorized, expiry and
 * last verification times, and the edition. AuthorizationStore writes lists of these records to
 * XML.
 */
using System;

namespace NorteNor.Modules.LicenseMVC
{
    /// <summary>
    /// 授权信息
    /// </summary>
    [Serializable]
    public class AuthorizationEntity
    {
        public string ModuleName { get; set; }
        public string DNNVersion { get; set; }
        public string Domain { get; set; }
        public string HostGUID { get; set; }
        public string PortalGUID { get; set; }
        public string PortalName { get; set; }
        public string Invoice { get; set; }
        /// <summary>
        /// Starts as an empty string rather than null.
        /// </summary>
        public string ReturnMessage { get; set; } = "";
        public DateTime AuthorizedTime { get; set; }
        public DateTime ExpirationTime { get; set; }
        public DateTime VerificationTime { get; set; }
        public int ModuleEdition { get; set; }
    }
}
