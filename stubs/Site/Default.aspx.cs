// Stand-in for DotNetNuke: the page (Default.aspx?tabid=N[&moduleid=M]) hosting a module instance as the maker's analyzing framework does.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.Compilation;
using System.Web.UI;
using System.Web.UI.WebControls;
using DotNetNuke.Data;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Framework;
using NorteNor.Modules.ModuleAnalyzing;

namespace DotNetNuke.Site
{
    public class DefaultPage : PageBase
    {
        protected PlaceHolder ClientResourceIncludes;
        protected PlaceHolder ContentPane;

        /// <summary>
        /// Puts a PortalModuleBase for the module (moduleid, else the first module on tabid) into ContentPane, lets the
        /// iAnalyzing implementation named by the module render it with the framework's form template, and adds the
        /// style sheets and scripts it asks for to the head.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            int tabId, moduleId;
            int.TryParse(Request.QueryString["tabid"], out tabId);
            int.TryParse(Request.QueryString["moduleid"], out moduleId);
            if (moduleId <= 0)
            {
                moduleId = DataContext.Instance().GetRepository<ModuleInfo>().Find("WHERE TabID = @0 ORDER BY ModuleID", tabId).Select(m => m.ModuleID).FirstOrDefault();
            }
            ModuleInfo module = ModuleController.Instance.GetModule(moduleId, tabId, false);
            if (module == null)
            {
                throw new HttpException(404, "No module on this page.");
            }
            iAnalyzing analyzing = FindAnalyzing(module.DesktopModule.ModuleName);
            if (analyzing == null)
            {
                throw new HttpException(404, "No analyzing implementation for " + module.DesktopModule.ModuleName + ".");
            }

            // The control sits in this page's folder (its virtual path resolves "~/" URLs and maps paths).
            var control = new PortalModuleBase { ID = "Module" + module.ModuleID, AppRelativeVirtualPath = this.AppRelativeVirtualPath, ModuleConfiguration = module };
            ContentPane.Controls.Add(control);
            // A copy: a value set on ModuleSettings would be saved as a module setting.
            var settings = new Hashtable(module.ModuleSettings);
            settings["TemplateFullPath"] = Path.Combine(HttpRuntime.BinDirectory, "Templates", "Form.cshtml");
            // ConvertHTML first: the implementation keeps the settings and its module control for LoadResources.
            control.Controls.Add(new LiteralControl(analyzing.ConvertHTML(module, settings, control)));
            foreach (VendorResource resource in analyzing.LoadResources(control))
            {
                string url = HttpUtility.HtmlAttributeEncode(resource.Resource);
                ClientResourceIncludes.Controls.Add(new LiteralControl(resource.Suffix == "css"
                    ? $"<link rel=\"stylesheet\" href=\"{url}\" />\n"
                    : $"<script src=\"{url}\"{(resource.Async ? " async" : "")}></script>\n"));
            }
        }

        /// <summary>
        /// The iAnalyzing implementation among the site's assemblies whose ModuleName is moduleName, or null.
        /// </summary>
        private static iAnalyzing FindAnalyzing(string moduleName)
        {
            string contract = typeof(iAnalyzing).Assembly.GetName().Name;
            foreach (Assembly assembly in BuildManager.GetReferencedAssemblies())
            {
                if (!assembly.GetReferencedAssemblies().Any(a => a.Name == contract))
                {
                    continue;
                }
                foreach (Type type in assembly.GetTypes().Where(t => typeof(iAnalyzing).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract))
                {
                    var analyzing = (iAnalyzing)Activator.CreateInstance(type);
                    if (analyzing.ModuleName == moduleName)
                    {
                        return analyzing;
                    }
                }
            }
            return null;
        }
    }
}
