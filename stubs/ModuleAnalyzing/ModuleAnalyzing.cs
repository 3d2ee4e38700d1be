// Stand-in for the module maker's analyzing framework library (NorteNor.Modules.ModuleAnalyzing), only the members the module uses.
using System.Collections;
using System.Collections.Generic;
using DotNetNuke.Entities.Modules;

namespace NorteNor.Modules.ModuleAnalyzing
{
    /// <summary>
    /// A module that renders its content as HTML for the framework, with the resources it needs.
    /// </summary>
    public interface iAnalyzing
    {
        string ModuleName { get; }
        string ConvertHTML(ModuleInfo modInfo, Hashtable Settings, PortalModuleBase Context);
        VendorResourceCollection LoadResources(PortalModuleBase Context);
    }

    /// <summary>
    /// A style sheet or script to bind to the page; Suffix is "css" or "js".
    /// </summary>
    public class VendorResource
    {
        public VendorResource() { }

        public VendorResource(string name, string resource, string suffix, bool async)
        {
            Name = name;
            Resource = resource;
            Suffix = suffix;
            Async = async;
        }

        public string Name { get; set; }
        public string Resource { get; set; }
        public string Suffix { get; set; }
        public bool Async { get; set; }
    }

    public class VendorResourceCollection : List<VendorResource>
    {
    }
}
