// Stand-in for DotNetNuke: module instances (DotNetNuke.Entities.Modules), only the members the module and the stand-in call.
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Threading;
using DotNetNuke.ComponentModel.DataAnnotations;
using DotNetNuke.Data;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Users;
using DotNetNuke.Framework;
using DotNetNuke.Security.Permissions;
using DotNetNuke.Services.Localization;
using DotNetNuke.Services.Tokens;
using DotNetNuke.UI.Modules;

namespace DotNetNuke.Entities.Modules
{
    [TableName("DesktopModules")]
    [PrimaryKey("DesktopModuleID", "DesktopModuleID")]
    public class DesktopModuleInfo
    {
        public int DesktopModuleID { get; set; } = -1;
        public string ModuleName { get; set; }
        public string FolderName { get; set; }
        public string FriendlyName { get; set; }
    }

    [TableName("Modules")]
    [PrimaryKey("ModuleID", "ModuleID")]
    public class ModuleInfo
    {
        private Hashtable _moduleSettings;
        private int _settingsVersion;

        public int ModuleID { get; set; } = -1;
        public int TabID { get; set; } = -1;
        public int PortalID { get; set; } = -1;
        public int DesktopModuleID { get; set; } = -1;
        public string ModuleTitle { get; set; }
        public DesktopModuleInfo DesktopModule { get; set; } = new DesktopModuleInfo();
        /// <summary>
        /// Empty: access is decided by role (see ModulePermissionController).
        /// </summary>
        public ModulePermissionCollection ModulePermissions { get; set; } = new ModulePermissionCollection();

        /// <summary>
        /// The module's settings, read when first used and read again after ModuleController changed or cleared
        /// settings; a value set on the table is saved, as DNN's settings host saves what a Settings action sets.
        /// </summary>
        public Hashtable ModuleSettings
        {
            get
            {
                if (_moduleSettings == null || _settingsVersion != ModuleController.SettingsVersion)
                {
                    _settingsVersion = ModuleController.SettingsVersion;
                    _moduleSettings = new SavedSettings(ModuleID, ModuleID > 0 ? new ModuleController().GetModuleSettings(ModuleID) : new Hashtable());
                }
                return _moduleSettings;
            }
        }

        private class SavedSettings : Hashtable
        {
            private readonly int _moduleId;

            public SavedSettings(int moduleId, Hashtable values) : base(values)
            {
                _moduleId = moduleId;
            }

            public override object this[object key]
            {
                get { return base[key]; }
                set
                {
                    base[key] = value;
                    if (_moduleId > 0)
                    {
                        new ModuleController().UpdateModuleSetting(_moduleId, Convert.ToString(key), Convert.ToString(value));
                    }
                }
            }
        }

        /// <summary>
        /// A module property by name (case-insensitive): ModuleName, FriendlyName, FolderName, ModuleId, TabId,
        /// PortalId, ModuleTitle; propertyNotFound is set when the name is none of them.
        /// </summary>
        public string GetProperty(string propertyName, string format, CultureInfo formatProvider, UserInfo accessingUser, Scope accessLevel, ref bool propertyNotFound)
        {
            propertyNotFound = false;
            switch ((propertyName ?? string.Empty).ToLowerInvariant())
            {
                case "modulename":
                    return DesktopModule.ModuleName;
                case "friendlyname":
                    return DesktopModule.FriendlyName;
                case "foldername":
                    return DesktopModule.FolderName;
                case "moduleid":
                    return ModuleID.ToString();
                case "tabid":
                    return TabID.ToString();
                case "portalid":
                    return PortalID.ToString();
                case "moduletitle":
                    return ModuleTitle;
            }
            propertyNotFound = true;
            return string.Empty;
        }
    }

    public interface IModuleController
    {
        ModuleInfo GetModule(int moduleId, int tabId, bool ignoreCache);
        void UpdateModuleSetting(int moduleId, string settingName, string settingValue);
        void ClearCache(int tabId);
    }

    /// <summary>
    /// Module instances from the stand-in's Modules and DesktopModules tables; settings in its ModuleSettings table.
    /// </summary>
    public class ModuleController : ServiceLocator<IModuleController, ModuleController>, IModuleController
    {
        private static int _settingsVersion;

        /// <summary>
        /// Changes whenever module settings are updated or the cache is cleared, so ModuleInfo reads them again.
        /// </summary>
        internal static int SettingsVersion => _settingsVersion;

        /// <summary>
        /// The module with that id (tabId and ignoreCache are not needed here), or null.
        /// </summary>
        public ModuleInfo GetModule(int moduleId, int tabId, bool ignoreCache)
        {
            ModuleInfo module = DataContext.Instance().GetRepository<ModuleInfo>().GetById(moduleId);
            if (module != null)
            {
                module.DesktopModule = DataContext.Instance().GetRepository<DesktopModuleInfo>().GetById(module.DesktopModuleID) ?? new DesktopModuleInfo();
            }
            return module;
        }

        public Hashtable GetModuleSettings(int moduleId)
        {
            var settings = new Hashtable();
            foreach (SettingRow row in new DataContext().Query<SettingRow>("SELECT SettingName, SettingValue FROM ModuleSettings WHERE ModuleID = @0", moduleId))
            {
                settings[row.SettingName] = row.SettingValue;
            }
            return settings;
        }

        public void UpdateModuleSetting(int moduleId, string settingName, string settingValue)
        {
            new DataContext().Execute("INSERT OR REPLACE INTO ModuleSettings (ModuleID, SettingName, SettingValue) VALUES (@0, @1, @2)", moduleId, settingName, settingValue);
            Interlocked.Increment(ref _settingsVersion);
        }

        public void ClearCache(int tabId)
        {
            Interlocked.Increment(ref _settingsVersion);
        }
    }

    /// <summary>
    /// A module's user control (Web Forms). Its module, ids and settings come from ModuleContext.
    /// </summary>
    public class PortalModuleBase : System.Web.UI.UserControl
    {
        private ModuleInstanceContext _moduleContext;
        private string _localResourceFile;

        public ModuleInstanceContext ModuleContext
        {
            get { return _moduleContext ?? (_moduleContext = new ModuleInstanceContext { PortalSettings = PortalController.Instance.GetCurrentPortalSettings() }); }
            set { _moduleContext = value; }
        }

        public ModuleInfo ModuleConfiguration
        {
            get { return ModuleContext.Configuration; }
            set { ModuleContext.Configuration = value; }
        }

        public PortalSettings PortalSettings => ModuleContext.PortalSettings;
        public PortalAliasInfo PortalAlias => PortalSettings.PortalAlias;
        public UserInfo UserInfo => UserController.GetCurrentUserInfo();
        public int PortalId => ModuleContext.PortalId;
        public int TabId => ModuleContext.TabId;
        public int ModuleId => ModuleContext.ModuleId;
        public Hashtable Settings => ModuleContext.Settings;
        public string ControlPath => TemplateSourceDirectory + "/";

        /// <summary>
        /// Default: App_LocalResources next to the control's file, named after it, e.g.
        /// "~/DesktopModules/MVC/NorteNor_FormBuilder/App_LocalResources/_Auth.ascx" ("~/" and the class name for a
        /// control not loaded from a file).
        /// </summary>
        public string LocalResourceFile
        {
            get
            {
                if (_localResourceFile != null)
                {
                    return _localResourceFile;
                }
                string file = AppRelativeVirtualPath ?? "~/" + GetType().Name + ".ascx";
                int slash = file.LastIndexOf('/');
                return file.Substring(0, slash + 1) + Localization.LocalResourceDirectory + "/" + file.Substring(slash + 1);
            }
            set { _localResourceFile = value; }
        }
    }
}
