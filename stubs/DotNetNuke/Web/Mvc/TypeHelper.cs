// Stand-in for DotNetNuke: DotNetNuke.Web.Mvc.Common.TypeHelper, only the member the module calls.
using System.Collections.Generic;
using System.Web.Routing;

namespace DotNetNuke.Web.Mvc.Common
{
    public static class TypeHelper
    {
        /// <summary>
        /// The public properties of an object (or the entries of a dictionary) as route values; null gives none.
        /// </summary>
        public static RouteValueDictionary ObjectToDictionary(object value)
        {
            var dictionary = value as IDictionary<string, object>;
            return dictionary != null ? new RouteValueDictionary(dictionary) : new RouteValueDictionary(value);
        }
    }
}
