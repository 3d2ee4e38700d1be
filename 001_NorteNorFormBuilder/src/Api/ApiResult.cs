using Newtonsoft.Json;
using System.Net;
using System.Web;

namespace NorteNor.FormBuilder.Api
{
    /// <summary>
    ///  ApiResult
    /// </summary>
    [JsonObject()]
    public class ApiResult
    {
        /// <summary>
        /// message
        /// </summary>
        public string Message { get; set; }
        /// <summary>
        /// Data
        /// </summary>
        public object Data { get; set; }
        /// <summary>
        /// HttpStauts Code
        /// </summary>
        public HttpStatusCode HttpStatusCode { get; set; }
        /// <summary>
        /// Success
        /// </summary>
        public bool Success { get; set; }
    }
}
