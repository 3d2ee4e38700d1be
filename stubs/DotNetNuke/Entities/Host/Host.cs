// Stand-in for DotNetNuke: DotNetNuke.Entities.Host.Host (host settings as properties), only the members the module calls.
using System;
using System.Linq;
using DotNetNuke.Entities.Controllers;

namespace DotNetNuke.Entities.Host
{
    /// <summary>
    /// Host settings read from HostController on each use.
    /// </summary>
    public static class Host
    {
        public static string GUID => Setting("GUID");
        public static string HostEmail => Setting("HostEmail");
        public static string SMTPServer => Setting("SMTPServer");
        /// <summary>
        /// "0" anonymous, "1" basic (user name and password), "2" the process's default credentials.
        /// </summary>
        public static string SMTPAuthentication => Setting("SMTPAuthentication");
        public static string SMTPUsername => Setting("SMTPUsername");
        public static string SMTPPassword => Setting("SMTPPassword");
        public static bool EnableSMTPSSL => string.Equals(Setting("SMTPEnableSSL"), "True", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The extensions in the "FileExtensions" setting (comma separated).
        /// </summary>
        public static FileExtensionWhitelist AllowedExtensionWhitelist => new FileExtensionWhitelist(Setting("FileExtensions"));

        private static string Setting(string key)
        {
            return HostController.Instance.GetString(key, string.Empty);
        }
    }

    public class FileExtensionWhitelist
    {
        private readonly string[] _extensions;

        public FileExtensionWhitelist(string extensionList)
        {
            _extensions = (extensionList ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(e => e.Trim().TrimStart('.').ToLowerInvariant()).ToArray();
        }

        /// <summary>
        /// True for a listed extension, given with or without its dot.
        /// </summary>
        public bool IsAllowedExtension(string extension)
        {
            return _extensions.Contains((extension ?? string.Empty).TrimStart('.').ToLowerInvariant());
        }
    }
}
