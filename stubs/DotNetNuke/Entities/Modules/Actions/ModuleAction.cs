// Stand-in for DotNetNuke: module actions (the module's menu entries), only the members the module calls.
using System.Collections.Generic;
using DotNetNuke.Security;

namespace DotNetNuke.Entities.Modules.Actions
{
    public class ModuleAction
    {
        public ModuleAction(int id)
        {
        }

        public string Title { get; set; }
        public string Url { get; set; }
        public bool NewWindow { get; set; }
        public SecurityAccessLevel Secure { get; set; }
    }

    public class ModuleActionCollection : List<ModuleAction>
    {
    }
}
