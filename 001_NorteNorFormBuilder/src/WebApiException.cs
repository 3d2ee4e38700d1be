using System;

namespace NorteNor.FormBuilder
{
    /// <summary>
    /// A request error an API action reports; ApiExceptionFilterAttribute answers it with 400.
    /// </summary>
    public class WebApiException : Exception
    {
        public WebApiException(string message) : base(message)
        {
        }
    }
}
