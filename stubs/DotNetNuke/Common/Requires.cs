// Stand-in for DotNetNuke: DotNetNuke.Common.Requires, only the members the module calls.
using System;

namespace DotNetNuke.Common
{
    public static class Requires
    {
        public static void NotNull(object item)
        {
            if (item == null)
            {
                throw new ArgumentNullException();
            }
        }

        public static void NotNull(string argName, object value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(argName);
            }
        }
    }
}
