using System;
using System.ComponentModel;

namespace NorteNor.FormBuilder
{
    public static class EnumExtensions
    {
        /// <summary>
        /// The value's [Description] text, or its name when it has none.
        /// </summary>
        public static string EnumToDescription(this Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            var attribute = field == null ? null : (DescriptionAttribute)Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute));
            return attribute != null ? attribute.Description : value.ToString();
        }
    }

    public static class DateTimeExtensions
    {
        /// <summary>
        /// A stored UTC time in the current user's time zone (the portal's for visitors), through
        /// xUserTime.
        /// </summary>
        public static DateTime ToLocal(this DateTime utcTime)
        {
            return xUserTime.LocalTime(DateTime.SpecifyKind(utcTime, DateTimeKind.Utc));
        }

        /// <summary>
        /// As above; no value gives DateTime.MinValue.
        /// </summary>
        public static DateTime ToLocal(this DateTime? utcTime)
        {
            return utcTime.HasValue ? utcTime.Value.ToLocal() : DateTime.MinValue;
        }
    }
}
