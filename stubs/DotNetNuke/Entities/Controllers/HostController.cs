// Stand-in for DotNetNuke: host settings (DotNetNuke.Entities.Controllers.HostController), only the members the module calls.
using System;
using DotNetNuke.ComponentModel;
using DotNetNuke.Data;

namespace DotNetNuke.Entities.Controllers
{
    public interface IHostController
    {
        string GetString(string key, string defaultValue);
        void Update(string key, string value, bool clearCache);
    }

    /// <summary>
    /// Host settings kept in the stand-in's HostSettings table.
    /// </summary>
    public class HostController : ComponentBase<IHostController, HostController>, IHostController
    {
        public string GetString(string key, string defaultValue)
        {
            object value = new DataContext().Scalar("SELECT SettingValue FROM HostSettings WHERE SettingName = @0", key);
            return value == null || value is DBNull ? defaultValue : value.ToString();
        }

        public void Update(string key, string value, bool clearCache)
        {
            new DataContext().Execute("INSERT OR REPLACE INTO HostSettings (SettingName, SettingValue) VALUES (@0, @1)", key, value);
        }
    }
}
