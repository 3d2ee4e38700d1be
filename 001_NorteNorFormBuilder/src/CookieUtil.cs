using System;
using System.Web;

namespace NorteNor.FormBuilder
{
    /// <summary>
    /// Reads come from the request cookies and writes go to the response cookies of the same
    /// context.
    /// </summary>
    public class CookieUtil
    {
        readonly HttpContextBase Context;

        public CookieUtil(HttpContextBase _Context)
        {
            Context = _Context;
        }

        /// <summary>
        /// cookie写入
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public void Set(string key, string value)
        {
            Context.Response.Cookies.Add(new HttpCookie(key, value));
        }

        /// <summary>
        /// cookie持久化写入
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public void Set(string key, string value, DateTime? Expires = null, bool HttpOnly = false, string Domain = "")
        {
            // A call with just key and value binds to the two-argument overload, not this one.
            // Here a missing Expires means one day from server local time.
            var cookie = new HttpCookie(key, value)
            {
                Expires = Expires.HasValue ? Expires.Value : DateTime.Now.AddDays(1),
                HttpOnly = HttpOnly,
                Domain = Domain,
            };

            Context.Response.Cookies.Add(cookie);
        }

        /// <summary>
        /// 获取Cookie
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="key"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public T Get<T>(string key, T defaultValue)
        {
            try
            {
                // Any exception while reading or converting returns the caller's fallback value.
                return Context.Request.Cookies.GetValue<T>(key, defaultValue);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// 删除持久化Cookie
        /// </summary>
        /// <param name="key">Cookie名称</param>
        public void Del(string key)
        {
            Context.Response.Cookies.Remove(key);
            // An expired cookie of the same name makes the browser drop the one it keeps.
            Context.Response.Cookies.Add(new HttpCookie(key) { Expires = DateTime.Now.AddDays(-1) });
        }
    }
}
