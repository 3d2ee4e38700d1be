// Stand-in for DotNetNuke: users (DotNetNuke.Entities.Users), only the members the module and the stand-in site call.
using System;
using System.Linq;
using System.Web;
using DotNetNuke.ComponentModel.DataAnnotations;
using DotNetNuke.Data;
using DotNetNuke.Framework;

namespace DotNetNuke.Entities.Users
{
    [TableName("Users")]
    [PrimaryKey("UserID", "UserID")]
    public class UserInfo
    {
        public int UserID { get; set; } = -1;
        public string Username { get; set; } = string.Empty;
        public bool IsSuperUser { get; set; }
        /// <summary>
        /// The names of the user's roles.
        /// </summary>
        public string[] Roles { get; set; } = new string[0];

        public UserProfile Profile { get; } = new UserProfile();

        public bool IsInRole(string role)
        {
            return Roles.Any(r => string.Equals(r, role, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class UserProfile
    {
        /// <summary>
        /// Every user's time zone is UTC here.
        /// </summary>
        public TimeZoneInfo PreferredTimeZone => TimeZoneInfo.Utc;
    }

    public interface IUserController
    {
        UserInfo GetCurrentUserInfo();
        UserInfo GetUser(int portalId, int userId);
        UserInfo GetUserById(int portalId, int userId);
    }

    /// <summary>
    /// Users and their roles from the stand-in's Users and UserRoles tables.
    /// </summary>
    public class UserController : ServiceLocator<IUserController, UserController>, IUserController
    {
        /// <summary>
        /// HttpContext.Items["UserInfo"] when it holds a UserInfo; else the user the cookie "dnnuser" names (kept in
        /// Items for the rest of the request); else an anonymous user (UserID -1, Username "").
        /// </summary>
        public static UserInfo GetCurrentUserInfo()
        {
            HttpContext context = HttpContext.Current;
            if (context == null)
            {
                return new UserInfo();
            }
            if (context.Items["UserInfo"] is UserInfo)
            {
                return (UserInfo)context.Items["UserInfo"];
            }
            string username = context.Request.Cookies["dnnuser"]?.Value;
            UserInfo user = string.IsNullOrEmpty(username) ? null : GetUserByName(username);
            context.Items["UserInfo"] = user ?? (user = new UserInfo());
            return user;
        }

        /// <summary>
        /// The user with that id, or null.
        /// </summary>
        public static UserInfo GetUserById(int portalId, int userId)
        {
            return WithRoles(DataContext.Instance().GetRepository<UserInfo>().GetById(userId));
        }

        private static UserInfo GetUserByName(string username)
        {
            return WithRoles(DataContext.Instance().GetRepository<UserInfo>().Find("WHERE Username = @0", username).FirstOrDefault());
        }

        UserInfo IUserController.GetCurrentUserInfo() => GetCurrentUserInfo();

        UserInfo IUserController.GetUser(int portalId, int userId) => GetUserById(portalId, userId);

        UserInfo IUserController.GetUserById(int portalId, int userId) => GetUserById(portalId, userId);

        private static UserInfo WithRoles(UserInfo user)
        {
            if (user != null)
            {
                user.Roles = new DataContext().Query<UserRole>("SELECT RoleName FROM UserRoles WHERE UserID = @0", user.UserID).Select(r => r.RoleName).ToArray();
            }
            return user;
        }

        private class UserRole
        {
            public string RoleName { get; set; }
        }
    }
}
