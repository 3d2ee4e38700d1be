// Stand-in for DotNetNuke: module permissions, only the members the module calls.
using System;
using System.Collections.Generic;
using System.Linq;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Users;

namespace DotNetNuke.Security.Permissions
{
    public class ModulePermissionInfo
    {
        public string PermissionKey { get; set; }
        public bool AllowAccess { get; set; }
        public int RoleID { get; set; } = -1;
        public string RoleName { get; set; }
        public int UserID { get; set; } = -1;
    }

    public class ModulePermissionCollection : List<ModulePermissionInfo>
    {
        /// <summary>
        /// The roles (and "[UserID]" for user entries) granted the permission key, joined with ";".
        /// </summary>
        public string ToString(string permissionKey)
        {
            return string.Join(";", this
                .Where(p => p.AllowAccess && string.Equals(p.PermissionKey, permissionKey, StringComparison.OrdinalIgnoreCase))
                .Select(p => !string.IsNullOrEmpty(p.RoleName) ? p.RoleName : "[" + p.UserID + "]"));
        }
    }

    public class ModulePermissionController
    {
        /// <summary>
        /// View and Anonymous are open to all; Host needs a superuser; Edit passes for superusers, Administrators
        /// and users the module's permissions grant the key (default "EDIT").
        /// </summary>
        public static bool HasModuleAccess(SecurityAccessLevel accessLevel, string permissionKey, ModuleInfo moduleConfiguration)
        {
            UserInfo user = UserController.Instance.GetCurrentUserInfo();
            switch (accessLevel)
            {
                case SecurityAccessLevel.Anonymous:
                case SecurityAccessLevel.View:
                    return true;
                case SecurityAccessLevel.Host:
                    return user.IsSuperUser;
            }
            if (user.IsSuperUser || (user.UserID > 0 && user.IsInRole("Administrators")))
            {
                return true;
            }
            if (accessLevel == SecurityAccessLevel.Edit && user.UserID > 0 && moduleConfiguration?.ModulePermissions != null)
            {
                return PortalSecurity.IsInRoles(moduleConfiguration.ModulePermissions.ToString(string.IsNullOrEmpty(permissionKey) ? "EDIT" : permissionKey));
            }
            return false;
        }
    }
}
