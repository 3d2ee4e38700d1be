using System;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace NorteNor.FormBuilder
{
    public static class HttpRequestExtensions
    {
        /// <summary>
        /// The query string value, else the form value, converted to T; the default when it is
        /// missing or does not convert. IsLostHTML strips HTML tags from the text first. Values are
        /// read unvalidated, as the module cleans them itself.
        /// </summary>
        public static T GetValue<T>(this HttpRequestBase request, string name, T errorReturn, bool IsLostHTML = true)
        {
            return ConvertValue(request.Unvalidated.QueryString[name] ?? request.Unvalidated.Form[name], errorReturn, IsLostHTML);
        }

        public static T GetValue<T>(this HttpRequest request, string name, T errorReturn, bool IsLostHTML = true)
        {
            return ConvertValue(request.Unvalidated.QueryString[name] ?? request.Unvalidated.Form[name], errorReturn, IsLostHTML);
        }

        private static T ConvertValue<T>(string value, T errorReturn, bool IsLostHTML)
        {
            if (value == null)
            {
                return errorReturn;
            }
            if (IsLostHTML)
            {
                value = Regex.Replace(value, "<[^>]*>", "");
            }
            try
            {
                return ListExtensions.ConvertChangeType<T>(value, errorReturn);
            }
            catch (Exception)
            {
                return errorReturn;
            }
        }

        public static string GetFullUrl(this HttpRequestBase request)
        {
            return request.Url.ToString();
        }

        public static string GetFullUrl(this HttpRequest request)
        {
            return request.Url.ToString();
        }

        /// <summary>
        /// The referring page's address, or "" when there is none.
        /// </summary>
        public static string GetUrlReferrer(this HttpRequestBase request)
        {
            return request.UrlReferrer == null ? "" : request.UrlReferrer.ToString();
        }

        public static string GetUrlReferrer(this HttpRequest request)
        {
            return request.UrlReferrer == null ? "" : request.UrlReferrer.ToString();
        }

        /// <summary>
        /// Downloads the address as text in the named encoding (e.g. "utf-8").
        /// </summary>
        public static string GetSourceString(this WebClient client, string url, string encoding)
        {
            client.Encoding = Encoding.GetEncoding(encoding);
            return client.DownloadString(url);
        }
    }
}
