// Stand-in for DotNetNuke: DotNetNuke.Common.Globals, only the members the module calls.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Services.FileSystem;

namespace DotNetNuke.Common
{
    public static class Globals
    {
        /// <summary>
        /// Matches file names that must not be stored: path separators, wildcards and other characters
        /// not allowed in file names.
        /// </summary>
        public static readonly Regex FileExtensionRegex = new Regex(@"[\\/:*?""<>|\p{Cc}]", RegexOptions.Compiled);

        public static string NavigateURL(int tabId)
        {
            return NavigateURL(tabId, string.Empty);
        }

        public static string NavigateURL(int tabId, string controlKey)
        {
            return NavigateURL(tabId, controlKey, new string[0]);
        }

        /// <summary>
        /// The current page with a control key and "name=value" parameters.
        /// </summary>
        public static string NavigateURL(string controlKey, params string[] additionalParameters)
        {
            PortalSettings portalSettings = PortalController.Instance.GetCurrentPortalSettings();
            int tabId = portalSettings?.ActiveTab?.TabID ?? -1;
            return NavigateURL(tabId, controlKey, additionalParameters);
        }

        /// <summary>
        /// "/Default.aspx?tabid=N", then "&amp;ctl=key" when a control key is given, then each "name=value" parameter.
        /// </summary>
        public static string NavigateURL(int tabId, string controlKey, params string[] additionalParameters)
        {
            var parts = new List<string> { "tabid=" + tabId };
            if (!string.IsNullOrEmpty(controlKey))
            {
                parts.Add("ctl=" + Uri.EscapeDataString(controlKey));
            }
            foreach (string parameter in additionalParameters ?? new string[0])
            {
                if (!string.IsNullOrEmpty(parameter))
                {
                    parts.Add(parameter);
                }
            }
            return "/Default.aspx?" + string.Join("&", parts);
        }

        /// <summary>
        /// The login page; returnUrl is expected URL-encoded already.
        /// </summary>
        public static string LoginURL(string returnUrl, bool overrideSetting)
        {
            return string.IsNullOrEmpty(returnUrl) ? "/Login" : "/Login?returnurl=" + returnUrl;
        }

        /// <summary>
        /// Puts "http://" before a URL that has no scheme.
        /// </summary>
        public static string AddHTTP(string strURL)
        {
            if (string.IsNullOrEmpty(strURL) || strURL.Contains("://") || strURL.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) || strURL.StartsWith("\\\\"))
            {
                return strURL;
            }
            return "http://" + strURL;
        }

        public static string LinkClick(string link, int tabId, int moduleId)
        {
            return LinkClick(link, tabId, moduleId, true, false, -1, false, string.Empty);
        }

        /// <summary>
        /// "fileid=N" gives the file's URL ("" when there is no such file); any other link is returned as it is.
        /// </summary>
        public static string LinkClick(string link, int tabId, int moduleId, bool trackClicks, bool forceDownload, int portalId, bool enableUrlLanguage, string portalGuid)
        {
            Match match = Regex.Match(link ?? string.Empty, @"^fileid=(\d+)$", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                return link;
            }
            IFileInfo file = FileManager.Instance.GetFile(int.Parse(match.Groups[1].Value));
            return file == null ? string.Empty : FileManager.Instance.GetUrl(file);
        }
    }
}
