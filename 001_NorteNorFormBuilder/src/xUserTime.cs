/*
 * Converts times between UTC and a local zone chosen on each call: the signed-in user's preferred
 * zone, else the current portal's zone, else the server's local zone when no portal settings are
 * available. The parameterless overloads take the current UTC time from the database clock and
 * pass it to the converting overloads. PortalLocalTime skips the user step. Portal settings are
 * fetched from the service locator on every call, so results follow whatever the current settings
 * report.
 */
using DotNetNuke.Common.Utilities;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Framework;
using System;

namespace NorteNor.FormBuilder
{
    /// <summary>
    /// 针对用户的时区进行对应的日期计算转换
    /// </summary>
    public class xUserTime
    {
        /// <summary>
        /// 获取指定用户时区时间(默认未登录用户时则返当前站点的时区)
        /// </summary>
        /// <returns>指定用户时区时间</returns>
        public static DateTime LocalTime()
        {
            return LocalTime(UtcTime());
        }
        /// <summary>
        /// 获取站点时区时间
        /// </summary>
        /// <returns>当前站点时区时间</returns>
        public static DateTime PortalLocalTime()
        {
            return PortalLocalTime(UtcTime());
        }
        /// <summary>
        /// 获取指定用户时区时间(默认未登录用户时则返当前站点的时区)
        /// </summary>
        /// <param name="utcTime">录入需要转换的UTC时间</param>
        /// <returns>指定用户时区时间</returns>
        public static DateTime LocalTime(DateTime utcTime)
        {
            var _portal = ServiceLocator<IPortalController, PortalController>.Instance.GetCurrentPortalSettings();
            if (_portal != null)
            {
                // Null.NullInteger is -1, so this branch runs only for a real user id; anonymous
                // visitors fall through to the portal zone.
                if (_portal.UserId > Null.NullInteger)
                {
                    // The source zone is UTC, so utcTime must have Kind Utc or Unspecified,
                    // because a Local value makes ConvertTime throw. For example, 12:00 UTC with a
                    // user zone of UTC+8 gives 20:00.
                    return TimeZoneInfo.ConvertTime(utcTime, TimeZoneInfo.Utc, _portal.UserInfo.Profile.PreferredTimeZone);
                }
                //latest site time's earlier when logout
                return TimeZoneInfo.ConvertTime(utcTime, TimeZoneInfo.Utc, ServiceLocator<IPortalController, PortalController>.Instance.GetCurrentPortalSettings().TimeZone);
            }
            //the last result
            return TimeZoneInfo.ConvertTime(utcTime, TimeZoneInfo.Utc, TimeZoneInfo.Local);
        }
        /// <summary>
        /// 获取当前站点时区时间
        /// </summary>
        /// <param name="utcTime">录入需要转换的UTC时间</param>
        /// <returns>时间</returns>
        public static DateTime PortalLocalTime(DateTime utcTime)
        {
            var _portal = ServiceLocator<IPortalController, PortalController>.Instance.GetCurrentPortalSettings();
            if (_portal != null)
            {
                return TimeZoneInfo.ConvertTime(utcTime, TimeZoneInfo.Utc, ServiceLocator<IPortalController, PortalController>.Instance.GetCurrentPortalSettings().TimeZone);
            }
            return TimeZoneInfo.ConvertTime(utcTime, TimeZoneInfo.Utc, TimeZoneInfo.Local);
        }
        /// <summary>
        /// 获取当前UTC时间
        /// </summary>
        /// <returns>UTC时间</returns>
        public static DateTime UtcTime()
        {
            // Reads the time from the database rather than the web server, so stored and computed
            // times share one clock.
            return DateUtils.GetDatabaseUtcTime();
        }
        /// <summary>
        /// 转换当前时间为UTC时间
        /// </summary>
        /// <param name="localTime">需要转换的时间</param>
        /// <returns>UTC</returns>
        public static DateTime UtcTime(DateTime localTime)
        {
            var _portal = ServiceLocator<IPortalController, PortalController>.Instance.GetCurrentPortalSettings();
            if (_portal != null)
            {
                if (_portal.UserId > Null.NullInteger)
                {
                    // ConvertTimeToUtc reads localTime as a time in the chosen zone. A Kind of
                    // Local or Utc that disagrees with that zone throws, as does a time skipped by
                    // a daylight-saving jump.
                    return TimeZoneInfo.ConvertTimeToUtc(localTime, _portal.UserInfo.Profile.PreferredTimeZone);
                }
                //latest site time's earlier when logout
                return TimeZoneInfo.ConvertTimeToUtc(localTime, ServiceLocator<IPortalController, PortalController>.Instance.GetCurrentPortalSettings().TimeZone);
            }
            //the last result
            return TimeZoneInfo.ConvertTimeToUtc(localTime, TimeZoneInfo.Local);
        }
    }
}
