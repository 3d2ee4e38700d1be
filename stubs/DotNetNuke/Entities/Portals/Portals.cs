// Stand-in for DotNetNuke: the portal (DotNetNuke.Entities.Portals), only the members the module and the stand-in call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web;
using DotNetNuke.Common.Utilities;
using DotNetNuke.Data;
using DotNetNuke.Entities.Tabs;
using DotNetNuke.Entities.Users;
using DotNetNuke.Framework;
using DotNetNuke.Services.Tokens;

namespace DotNetNuke.Entities.Portals
{
    public class PortalAliasInfo
    {
        /// <summary>
        /// Host and port, without scheme, e.g. "127.0.0.1:8080".
        /// </summary>
        public string HTTPAlias { get; set; }
    }

    public class PortalSettings
    {
        public int PortalId { get; set; }
        public string PortalName { get; set; }
        public Guid GUID { get; set; }
        public PortalAliasInfo PortalAlias { get; set; }
        public PortalAliasInfo PrimaryAlias { get; set; }
        public TabInfo ActiveTab { get; set; }
        public int UserTabId { get; set; }
        public UserInfo UserInfo { get; set; }
        public int UserId => UserInfo?.UserID ?? Null.NullInteger;
        /// <summary>
        /// The portal's files as a URL path, "/Portals/0/".
        /// </summary>
        public string HomeDirectory { get; set; }
        public string DefaultLanguage { get; set; }
        public bool EnableUrlLanguage { get; set; }
        public TimeZoneInfo TimeZone { get; set; }

        /// <summary>
        /// A portal property by name (case-insensitive): Version, PortalId, PortalName, GUID, HomeDirectory,
        /// DefaultLanguage, URL; propertyNotFound is set when the name is none of them.
        /// </summary>
        public string GetProperty(string propertyName, string format, CultureInfo formatProvider, UserInfo accessingUser, Scope accessLevel, ref bool propertyNotFound)
        {
            propertyNotFound = false;
            switch ((propertyName ?? string.Empty).ToLowerInvariant())
            {
                case "version":
                    return "9.0.0";
                case "portalid":
                    return PortalId.ToString();
                case "portalname":
                    return PortalName;
                case "guid":
                    return GUID.ToString();
                case "homedirectory":
                    return HomeDirectory;
                case "defaultlanguage":
                    return DefaultLanguage;
                case "url":
                    return PortalAlias?.HTTPAlias;
            }
            propertyNotFound = true;
            return string.Empty;
        }
    }

    public interface IPortalController
    {
        PortalSettings GetCurrentPortalSettings();
        Dictionary<string, string> GetPortalSettings(int portalId);
        bool HasSpaceAvailable(int portalId, long fileSizeBytes);
    }

    /// <summary>
    /// Portal 0 from the stand-in's Portals table; portal settings in its PortalSettings table.
    /// </summary>
    public class PortalController : ServiceLocator<IPortalController, PortalController>, IPortalController
    {
        private static string _homeDirectoryMapPath;

        /// <summary>
        /// The physical folder of portal 0's files; default ~/Portals/0/.
        /// </summary>
        public static string HomeDirectoryMapPath
        {
            get { return _homeDirectoryMapPath ?? (_homeDirectoryMapPath = AppPath.Map("~/Portals/0/")); }
            set { _homeDirectoryMapPath = value; }
        }

        /// <summary>
        /// Portal 0 for the current request (kept in HttpContext.Items["PortalSettings"]): alias from the request's
        /// host[:port] ("localhost" outside a request), active page from the "tabid" query value or "TabId" header
        /// (else page 1), and the current user.
        /// </summary>
        public PortalSettings GetCurrentPortalSettings()
        {
            HttpContext context = HttpContext.Current;
            if (context?.Items["PortalSettings"] is PortalSettings)
            {
                return (PortalSettings)context.Items["PortalSettings"];
            }
            PortalRow portal = new DataContext().Query<PortalRow>("SELECT * FROM Portals WHERE PortalID = 0").First();
            var alias = new PortalAliasInfo { HTTPAlias = "localhost" };
            int tabId = 1;
            if (context != null)
            {
                alias.HTTPAlias = context.Request.Url.Authority;
                int.TryParse(context.Request.QueryString["tabid"] ?? context.Request.Headers["TabId"], out tabId);
            }
            var settings = new PortalSettings
            {
                PortalId = portal.PortalID,
                PortalName = portal.PortalName,
                GUID = portal.GUID,
                PortalAlias = alias,
                PrimaryAlias = alias,
                ActiveTab = TabController.GetTab(tabId) ?? TabController.GetTab(1),
                UserTabId = 1,
                UserInfo = UserController.GetCurrentUserInfo(),
                HomeDirectory = "/Portals/" + portal.PortalID + "/",
                DefaultLanguage = portal.DefaultLanguage,
                TimeZone = TimeZoneInfo.Utc
            };
            if (context != null)
            {
                context.Items["PortalSettings"] = settings;
            }
            return settings;
        }

        public Dictionary<string, string> GetPortalSettings(int portalId)
        {
            return new DataContext().Query<SettingRow>("SELECT SettingName, SettingValue FROM PortalSettings WHERE PortalID = @0", portalId)
                .ToDictionary(s => s.SettingName, s => s.SettingValue);
        }

        /// <summary>
        /// Always true: the stand-in sets no quota.
        /// </summary>
        public bool HasSpaceAvailable(int portalId, long fileSizeBytes)
        {
            return true;
        }

        public static void UpdatePortalSetting(int portalId, string settingName, string settingValue)
        {
            new DataContext().Execute("INSERT OR REPLACE INTO PortalSettings (PortalID, SettingName, SettingValue) VALUES (@0, @1, @2)", portalId, settingName, settingValue);
        }

        private class PortalRow
        {
            public int PortalID { get; set; }
            public string PortalName { get; set; }
            public Guid GUID { get; set; }
            public string DefaultLanguage { get; set; }
        }
    }

    internal class SettingRow
    {
        public string SettingName { get; set; }
        public string SettingValue { get; set; }
    }
}
