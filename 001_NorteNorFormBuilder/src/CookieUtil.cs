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
        /// <param name="somekey"></param>
        /// <param name="somevalue"></param>
        public void Set(string somekey, string somevalue)
        {
            Context.Response.Cookies.Add(new HttpCookie(somekey, somevalue));
        }

        /// <summary>
        /// cookie持久化写入
        /// </summary>
        /// <param name="somekey"></param>
        /// <param name="somevalue"></param>
        public void Set(string somekey, string somevalue, DateTime? Expires = null, bool HttpOnly = false, string Domain = "")
        {
            // A call with just key and value binds to the two-argument overload, not this one.
            // Here a missing Expires means one day from server local time.
            var ck = new HttpCookie(somekey, somevalue)
            {
                Expires = Expires.HasValue ? Expires.Value : DateTime.Now.AddDays(1),
                HttpOnly = HttpOnly,
                Domain = Domain,
            };

            Context.Response.Cookies.Add(ck);
        }

        /// <summary>
        /// 获取Cookie
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="somekey"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public T Get<T>(string somekey, T value)
        {
            try
            {
                // Any exception while reading or converting returns the caller's fallback value.
                return Context.Request.Cookies.GetValue<T>(somekey, value);
            }
            catch (Exception)
            {
                return value;
            }
        }

        /// <summary>
        /// 删除持久化Cookie
        /// </summary>
        /// <param name="somekey">Cookie名称</param>
        public void Del(string somekey)
        {
            Context.Response.Cookies.Remove(somekey);
            // An expired cookie of the same name makes the browser drop the one it keeps.
            Context.Response.Cookies.Add(new HttpCookie(somekey) { Expires = DateTime.Now.AddDays(-1) });
        }
    }
}
