using Newtonsoft.Json;
using System;
using System.Web;
using System.Web.Mvc;

namespace NorteNor.FormBuilder
{
    public class RESTfulResult : ActionResult
    {
        public string msg { get; set; }   // 接口调用描述
        public object data { get; set; }  // 接口调用返回值
        public int count { get; set; }
        public int code { get; set; }     // 接口调用状态码
        public bool success { get; set; } // 是否成功
        /// <summary>
        /// A new result reports success with code 0 and an empty message until the caller changes
        /// them.
        /// </summary>
        public RESTfulResult() : base()
        {
            success = true;
            msg = "";
            code = 0;
        }

        public override void ExecuteResult(ControllerContext context)
        {
            if (context == null) throw new ArgumentNullException("context");
            HttpResponseBase response = context.HttpContext.Response;
            // When data is null and msg is empty, nothing is written and the response body stays
            // empty.
            if (null != data || !msg.IsNullOrEmpty())
            {
                response.Write(Json.ToJson(this));
            }
        }
    }

    public class RESTfulResult<T> : RESTfulResult
    {
        /// <summary>
        /// Hides the base data with a typed one kept in the base data, which ExecuteResult checks.
        /// JsonProperty keeps the JSON name "data".
        /// </summary>
        [JsonProperty(PropertyName = "data")]
        new public T data { get => (T)(base.data ?? default(T)); set => base.data = value; }
    }
}
