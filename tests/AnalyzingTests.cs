// Job 12: the bound form rendered for the maker's analyzing framework (ServiceAnalyzing.ConvertHTML).
using System;
using System.Collections;
using System.IO;
using System.Web.Hosting;
using System.Web.UI;
using DotNetNuke.Entities.Modules;
using NorteNor.FormBuilder;
using Xunit;

namespace NorteNor.Tests
{
    [Collection("site")]
    public class AnalyzingTests
    {
        /// <summary>
        /// ConvertHTML loads _Auth.ascx, which only a hosted ASP.NET compiles: the test site (TestSite, whose Root is
        /// there AnalyzingSite/) runs in an ASP.NET application domain (ApplicationHost) with the assemblies in bin/.
        /// </summary>
        [Fact]
        public void ConvertHTML_renders_the_bound_form_through_the_framework_template()
        {
            string site = TestSite.Root + "AnalyzingSite/";
            Directory.CreateDirectory(site + "bin");
            Directory.CreateDirectory(site + "Templates");
            foreach (string dll in Directory.GetFiles(TestSite.Root, "*.dll"))
            {
                File.Copy(dll, site + "bin/" + Path.GetFileName(dll), true);
            }
            File.Copy(TestSite.Root + "Templates/Form.cshtml", site + "Templates/Form.cshtml", true);
            var host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", site);

            string[] result = host.Render();
            string id = result[0], html = result[1];

            Assert.StartsWith("<div class=\"analyzing-form\">", html.Trim());
            Assert.Contains("action=\"/DesktopModules/MVC/NorteNor_FormBuilder/FormBuilder/SubmitForm/?", html);
            Assert.Contains($"name=\"FormUrl{id}\" value=\"http://localhost/Default.aspx?tabid=1\"", html);
            Assert.Contains($"name=\"ReferringUrl{id}\"", html);
            Assert.Contains($"name=\"FormValidate_Encoded{id}\" value=\"", html);
            Assert.Contains("<div class=\"message-license\">Trial Version", html);
        }

        /// <summary>In the ASP.NET domain: a bound form, then the page showing module 1 through ConvertHTML.</summary>
        public class Host : MarshalByRefObject
        {
            public string[] Render()
            {
                TestSite.Reset();
                int id = SubmitFormTests.NewForm();
                var page = new HostPage();
                page.ProcessRequest(TestSite.Request("/Default.aspx?tabid=1"));
                return new[] { id.ToString(), page.Html };
            }
        }

        /// <summary>
        /// As the framework's page hosts a module: a PortalModuleBase for module 1 inside the page, given the module's
        /// settings and the framework's template.
        /// </summary>
        private class HostPage : Page
        {
            public string Html;

            protected override void OnLoad(EventArgs e)
            {
                ModuleInfo module = ModuleController.Instance.GetModule(1, 1, false);
                var control = new PortalModuleBase { AppRelativeVirtualPath = "~/Default.aspx", ModuleConfiguration = module };
                Controls.Add(control);
                var settings = new Hashtable(module.ModuleSettings) { ["TemplateFullPath"] = TestSite.Root + "Templates/Form.cshtml" };
                Html = new ServiceAnalyzing().ConvertHTML(module, settings, control);
            }
        }
    }
}
