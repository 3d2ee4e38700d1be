using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace NorteNor.Modules.LicenseMVC
{
    public static class RequestHelper
    {
        /// <summary>
        /// POST 表单参数 (name=value, 已编码) 并返回响应内容,失败返回空字符串
        /// </summary>
        public static string GetUrlString(string url, List<string> items)
        {
            try
            {
                // Nothing is escaped here, so each item must already be an encoded name=value
                // pair.
                byte[] data = Encoding.UTF8.GetBytes(string.Join("&", items));
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                // This must equal the bytes written, so it counts UTF-8 bytes, not characters.
                request.ContentLength = data.Length;
                request.Timeout = 10000;
                request.ReadWriteTimeout = 10000;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    return sr.ReadToEnd();
                }
            }
            catch (Exception)
            {
                // Network errors, timeouts and non-success statuses, which GetResponse throws as
                // WebException, all return empty.
                return string.Empty;
            }
        }
    }
}
