/*
 * DNN MVC error filter whose only change is to log exceptions through DNN's exception service.
 */
using DotNetNuke.Services.Exceptions;
using DotNetNuke.Web.Mvc.Framework.ActionFilters;

namespace NorteNor.FormBuilder
{
    public class MvcHandleErrorAttribute : DnnHandleErrorAttribute
    {
        public MvcHandleErrorAttribute() : base() { }

        protected override void LogException(System.Exception exception)
        {
            Exceptions.LogException(exception);
        }
    }
}
