/*
 * Issues and checks a per-form anti-forgery token. The token is the current UTC tick count, stored
 * encrypted in a cookie named after the form id. CreateToken reuses a token already in that
 * cookie, while ReCreateToken always replaces it. ValidateRequest succeeds only when the posted
 * field and the cookie decrypt to the same positive number. A token must therefore be created for
 * the form before its post can validate.
 */
using DotNetNuke.Common.Utilities;
using System;
using System.Collections.Generic;
using System.Web;

namespace NorteNor.FormBuilder
{
    /// <summary>
    /// 表单防伪验证
    /// </summary>
    public class FormValidateForgery
    {
        readonly HttpContextBase Context;
        public CookieUtil Cookie { get; set; }

        public FormValidateForgery(HttpContextBase _Context)
        {
            Context = _Context;
            Cookie = new CookieUtil(Context);
        }

        /// <summary>
        /// 创建防伪Token
        /// </summary>
        /// <param name="FormId"></param>
        /// <returns></returns>
        public long CreateToken(int FormId)
        {
            // The fresh token is the current UTC tick count, but it is used only when no cookie
            // exists yet.
            long token = xUserTime.UtcTime().Ticks;
            string value = Cookie.Get($"FormValidate_Encoded{FormId.ToString()}", "");
            // An existing cookie wins, so rendering the same form again returns the same token
            // until ReCreateToken overwrites it.
            if (!value.IsNullOrWhiteSpace())
                token = UrlUtils.DecryptParameter(value).ConvertToLong();
            else
                Cookie.Set($"FormValidate_Encoded{FormId.ToString()}", UrlUtils.EncryptParameter(token.ToString()));

            return token;
        }



        /// <summary>
        /// 重新创建Token值,用于表单验证码后提交
        /// </summary>
        /// <param name="FormId"></param>
        /// <returns></returns>
        public long ReCreateToken(int FormId)
        {
            // The cookie is overwritten unconditionally, which makes any earlier posted token stop
            // matching.
            long token = xUserTime.UtcTime().Ticks;
            Cookie.Set($"FormValidate_Encoded{FormId.ToString()}", UrlUtils.EncryptParameter(token.ToString()));
            return token;
        }

        /// <summary>
        /// 验证请求是否有效
        /// </summary>
        /// <param name="FormId"></param>
        /// <param name="InputForm"></param>
        /// <returns></returns>
        public bool ValidateRequest(int FormId, Dictionary<string, string> InputForm)
        {
            bool result = false;
            // The posted field name equals the cookie name. For form 5 both are
            // "FormValidate_Encoded5", and a missing field yields false.
            string postedValue = InputForm.GetValue($"FormValidate_Encoded{FormId.ToString()}", "");
            if (!postedValue.IsNullOrWhiteSpace())
            {
                long cookieToken = 0;
                try
                {
                    // The posted value is decrypted with the form-specific key "FormValidate{id}",
                    // while the cookie is decrypted without one. Both must decrypt to the same
                    // number.
                    long postedToken = UrlUtils.DecryptParameter(postedValue, $"FormValidate{FormId.ToString()}").ConvertToLong();
                    string cookieValue = Cookie.Get($"FormValidate_Encoded{FormId.ToString()}", "");
                    if (!cookieValue.IsNullOrWhiteSpace())
                    {
                        cookieToken = UrlUtils.DecryptParameter(cookieValue).ConvertToLong();
                    }
                    // A missing cookie leaves cookieToken at 0, so the request fails. Any
                    // decrypt or parse exception is swallowed and also yields false.
                    if (cookieToken > 0 && postedToken == cookieToken)
                    {
                        result = true;
                    }
                }
                catch (Exception)
                {
                }
            }
            return result;
        }


    }


}
