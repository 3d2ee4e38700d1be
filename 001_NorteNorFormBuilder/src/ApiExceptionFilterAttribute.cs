/*
 * Turns an exception thrown by a Web API action into a JSON error body and logs it. The JSON
 * carries a status code chosen from the exception type, `success = false` and the exception's type
 * name and message. A localized reason phrase comes from MessageKey and LocalResourceFile. When
 * either is empty, the default key and the exceptions resource file are used instead.
 */
using System.Net;
using System.Net.Http;
using System.Web.Http.Filters;
using DotNetNuke.Web.Api;

namespace NorteNor.FormBuilder
{
    using System;
    using DotNetNuke.Services.Exceptions;
    using DotNetNuke.Services.Localization;

    public class ApiExceptionFilterAttribute : ExceptionFilterAttribute
    {

        /// <summary>
        /// 本地化资源Key
        /// </summary>
        public string MessageKey { get; set; }

        /// <summary>
        /// 本地化资源文件
        /// </summary>
        public string LocalResourceFile { get; set; }

        public override void OnException(HttpActionExecutedContext actionExecutedContext)
        {
            if (actionExecutedContext.Exception != null)
            {
                Exception exception = actionExecutedContext.Exception;

                string ActionName = actionExecutedContext.ActionContext.ActionDescriptor.ActionName;
                string ControllerName = actionExecutedContext.ActionContext.ControllerContext.ControllerDescriptor.ControllerName;

                string resourceFile = string.IsNullOrEmpty(LocalResourceFile) ? Localization.ExceptionsResourceFile : LocalResourceFile;
                // With no MessageKey set, the key is built from the route, e.g. controller "Form"
                // and action "Submit" give "Form_Submit.Error".
                string messageKey = string.IsNullOrEmpty(this.MessageKey) ? ControllerName + "_" + ActionName + ".Error" : this.MessageKey;

                HttpStatusCode statusCode = actionExecutedContext.Response?.StatusCode ?? HttpStatusCode.InternalServerError;
                string message = exception.GetType().Name + ": " + exception.Message;
                // The exception type picks the reported code; a derived type matches the first
                // branch whose base it shares, and anything unlisted reports 500.
                if (exception is NotImplementedException)
                {
                    statusCode = HttpStatusCode.NotImplemented;
                }
                else if (exception is TimeoutException)
                {
                    statusCode = HttpStatusCode.RequestTimeout;
                }
                else if (exception is WebApiException)
                {
                    statusCode = HttpStatusCode.BadRequest;
                }
                else if (exception is UnauthorizedAccessException)
                {
                    statusCode = HttpStatusCode.Unauthorized;
                }
                else
                {
                    statusCode = HttpStatusCode.InternalServerError;
                }

                // The HTTP status is always 200 OK; clients must read the real code from the JSON
                // `code` field.
                actionExecutedContext.Response = new HttpResponseMessage()
                {
                    Content = new StringContent(Json.ToJson(new RESTfulResult() { code = (int)statusCode, success = false, msg = message })),
                    StatusCode = HttpStatusCode.OK,
                    ReasonPhrase = Localization.GetString(messageKey, resourceFile)
                };

                //log excepiotn
                Exceptions.LogException(exception);
            }
        }
    }
}
