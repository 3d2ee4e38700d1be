/*
 * Filters module permission entries down to those whose EDIT permission role check the current
 * user passes.
 */
using DotNetNuke.Security;
using DotNetNuke.Security.Permissions;
using System.Collections;
using System.Collections.Generic;

namespace NorteNor.FormBuilder
{
    public class DnnHelper
    {
        public static List<ModulePermissionInfo> GetUserModulePermission(IEnumerable<ModulePermissionInfo> modulePermissions)
        {

            var permissions = new List<ModulePermissionInfo>();

            foreach (ModulePermissionInfo modulePermissionInfo in modulePermissions)
            {
                // Each entry is wrapped in its own collection so the EDIT role string, and so the
                // role check, covers that one entry alone; entries that fail are dropped, and an
                // empty input gives an empty list.
                var modulePermissionCollection = new ModulePermissionCollection();
                modulePermissionCollection.Add(modulePermissionInfo);
                if (PortalSecurity.IsInRoles(modulePermissionCollection.ToString("EDIT")))
                    permissions.Add(modulePermissionInfo);
            }

            return permissions;
        }
    }
}
