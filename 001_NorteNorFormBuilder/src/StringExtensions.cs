using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Routing;

namespace NorteNor.FormBuilder
{
    public static class StringExtensions
    {
        public static bool IsNullOrEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }

        public static bool IsNullOrWhiteSpace(this string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }

        /// <summary>
        /// Resource key from a text: only its letters A-Z, a-z and digits are kept. Null stays null.
        /// </summary>
        public static string StringToAZ09(this string value)
        {
            return value == null ? null : Regex.Replace(value, "[^A-Za-z0-9]", "");
        }

        /// <summary>
        /// The value, or the other one when the value is null, empty or whitespace.
        /// </summary>
        public static string OrThis(this string value, string other)
        {
            return string.IsNullOrWhiteSpace(value) ? other : value;
        }

        public static string ReplaceIgnoreCase(this string value, string oldValue, string newValue)
        {
            if (string.IsNullOrEmpty(value) || string.IsNullOrEmpty(oldValue))
            {
                return value;
            }
            return Regex.Replace(value, Regex.Escape(oldValue), m => newValue ?? "", RegexOptions.IgnoreCase);
        }

        public static bool Contains(this string value, string search, StringComparison comparison)
        {
            return value != null && search != null && value.IndexOf(search, comparison) >= 0;
        }

        public static string UrlEncode(this string value)
        {
            return HttpUtility.UrlEncode(value);
        }

        /// <summary>
        /// Masks the last part of an address: "192.168.1.20" gives "192.168.1.*".
        /// </summary>
        public static string HideIp(this string ip)
        {
            if (string.IsNullOrEmpty(ip))
            {
                return ip;
            }
            int index = ip.LastIndexOfAny(new[] { '.', ':' });
            return index < 0 ? "*" : ip.Substring(0, index + 1) + "*";
        }

        /// <summary>
        /// MD5 of the UTF-8 text as lowercase hex.
        /// </summary>
        public static string StringToMD5(this string value)
        {
            using (var md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(value ?? ""));
                return string.Concat(hash.Select(b => b.ToString("x2")));
            }
        }

        /// <summary>
        /// Trimmed lines, blank lines left out.
        /// </summary>
        public static string[] SplitByLine(this string value)
        {
            return (value ?? "").Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None)
                .Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
        }

        public static string[] SplitBySignWithoutEmpty(this string value, string sign)
        {
            return (value ?? "").Split(new[] { sign }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// "1,2,x,3" gives 1, 2, 3: parts that are not integers are left out.
        /// </summary>
        public static int[] SplitToInts(this string value)
        {
            var list = new List<int>();
            foreach (var part in value.SplitBySignWithoutEmpty(","))
            {
                int number;
                if (int.TryParse(part.Trim(), out number))
                {
                    list.Add(number);
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// The characters from startIndex up to (not including) endIndex, both kept inside the text.
        /// </summary>
        public static string Sub(this string value, int startIndex, int endIndex)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            startIndex = Math.Max(0, Math.Min(startIndex, value.Length));
            endIndex = Math.Max(startIndex, Math.Min(endIndex, value.Length));
            return value.Substring(startIndex, endIndex - startIndex);
        }

        /// <summary>
        /// Substring whose start and length are cut to the text instead of throwing.
        /// </summary>
        public static string SubString(this string value, int startIndex, int length)
        {
            return value.Sub(startIndex, Math.Max(0, startIndex) + Math.Max(0, length));
        }

        /// <summary>
        /// Removes every occurrence of each given string (ordinal, as written).
        /// </summary>
        public static string RemoveNormal(this string value, params string[] removes)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            foreach (var remove in removes.Where(x => !string.IsNullOrEmpty(x)))
            {
                value = value.Replace(remove, "");
            }
            return value;
        }

        public static long ConvertToLong(this string value)
        {
            long number;
            return long.TryParse(value, out number) ? number : 0;
        }

        public static string Join(this IEnumerable<string> values, string separator)
        {
            return string.Join(separator, values);
        }

        /// <summary>
        /// Appends the route values not named in excludedKeys (comma separated, any case) as query
        /// string parameters.
        /// </summary>
        public static string ToUrl(this string url, RouteValueDictionary routeValues, string excludedKeys = "")
        {
            var excluded = (excludedKeys ?? "").SplitBySignWithoutEmpty(",").Select(x => x.Trim());
            var query = routeValues
                .Where(x => x.Value != null && !excluded.Contains(x.Key, StringComparer.OrdinalIgnoreCase))
                .Select(x => HttpUtility.UrlEncode(x.Key) + "=" + HttpUtility.UrlEncode(Convert.ToString(x.Value)))
                .Join("&");
            if (query.Length == 0)
            {
                return url;
            }
            return url + (url.Contains("?") ? "&" : "?") + query;
        }

        /// <summary>
        /// "a=1&amp;b=2" (a leading "?" is allowed) as route values; null gives an empty set.
        /// </summary>
        public static RouteValueDictionary QueryStringToRoutes(this string query)
        {
            var routes = new RouteValueDictionary();
            var values = HttpUtility.ParseQueryString((query ?? "").TrimStart('?'));
            foreach (string key in values.AllKeys.Where(x => x != null))
            {
                routes[key] = values[key];
            }
            return routes;
        }

        public static bool IsEmpty(this Dictionary<string, string> dictionary)
        {
            return dictionary == null || dictionary.Count == 0;
        }

        /// <summary>
        /// "key=value&amp;..." with keys and values URL-encoded.
        /// </summary>
        public static string ToQueryString(this Dictionary<string, string> dictionary)
        {
            return dictionary.Select(x => HttpUtility.UrlEncode(x.Key) + "=" + HttpUtility.UrlEncode(x.Value ?? "")).Join("&");
        }

        public static List<T> ToList<T>(this string json)
        {
            return Json.ToList<T>(json);
        }

        public static T ToObject<T>(this string json)
        {
            return Json.ToObject<T>(json);
        }
    }

    public static class HTMLExtensions
    {
        public static string UrlEncode(string value)
        {
            return HttpUtility.UrlEncode(value);
        }
    }
}
