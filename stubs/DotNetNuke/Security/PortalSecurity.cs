// Stand-in for DotNetNuke: access levels and role checks for the current user, only the members the module calls.
using System;
using DotNetNuke.Entities.Users;

namespace DotNetNuke.Security
{
    public enum SecurityAccessLevel
    {
        Anonymous,
        View,
        Edit,
        Host
    }

    public class PortalSecurity
    {
        /// <summary>
        /// True when the current user holds one of the roles in a list like "Administrators;Registered Users";
        /// "[12]" names user 12. Superusers always pass.
        /// </summary>
        public static bool IsInRoles(string roles)
        {
            UserInfo user = UserController.Instance.GetCurrentUserInfo();
            if (user.IsSuperUser)
            {
                return true;
            }
            if (string.IsNullOrEmpty(roles))
            {
                return false;
            }
            foreach (string role in roles.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (role.StartsWith("[") && role.EndsWith("]"))
                {
                    if (user.UserID > 0 && role == "[" + user.UserID + "]")
                    {
                        return true;
                    }
                }
                else if (user.IsInRole(role))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
