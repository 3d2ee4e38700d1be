// Jobs 8 (admin menus), 9 (licence screens) and 13 (localized text), through the Admin controller.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DotNetNuke.Services.Localization;
using NorteNor.FormBuilder.Controller;
using NorteNor.Modules.LicenseMVC;
using Newtonsoft.Json.Linq;
using Xunit;

namespace NorteNor.Tests
{
    /// <summary>
    /// Every test class here joins the "site" collection, so xUnit runs them one at a time against
    /// the single static TestSite instead of in parallel.
    /// </summary>
    [Collection("site")]
    public class AdminTests
    {
        /// <summary>
        /// App-relative folder of the module's .resx files. SaveString paths are built on it so
        /// that texts land in the module's own resources and not in the shared ones.
        /// </summary>
        private const string Resources = "~/DesktopModules/MVC/NorteNor_FormBuilder/App_LocalResources/";

        /// <summary>
        /// xUnit creates a new instance for each test method, so Reset runs before every test and
        /// each one starts from the same site state.
        /// </summary>
        public AdminTests()
        {
            TestSite.Reset();
        }

        /// <summary>
        /// Builds an Admin controller for the Index action as the administrator. Tests use it to
        /// call controller methods directly instead of through an MVC request.
        /// </summary>
        private static AdminController Controller() => TestSite.Controller<AdminController>("Admin", "Index", user: "admin");

        /// <summary>
        /// Stores one en-US text in the given .resx through the site's localization provider, so
        /// the next lookup of that key returns the stored value.
        /// </summary>
        private static void SaveString(string key, string value, string file) =>
            LocalizationProvider.Instance.SaveString(key, value, file, "en-US", null, LocalizationProvider.CustomizedLocale.None, true, true);

        [Fact]
        public void Admin_menus_have_localized_titles_and_module_links()
        {
            // The menu title is overridden before the request so that a localized title can be
            // told apart from the key's default. The finally block writes the default back.
            SaveString("Records.Lang", "Submissions", Resources + "Admin.resx");
            try
            {
                var menus = JArray.Parse(TestSite.Mvc("Admin", "GetAdminMenus", null, "admin").Body);
                // The entry with id 2 must carry the overridden Records.Lang text as its title.
                // Its href is the HistoryRecord list carrying the module's query.
                var records = menus.Single(m => (int)m["id"] == 2);
                Assert.Equal("Submissions", (string)records["title"]);
                Assert.Equal("/DesktopModules/MVC/NorteNor_FormBuilder/HistoryRecord/Index/?Language=en-US&moduleid=1&tabid=1", (string)records["href"]);
                // The JSONPath selects child 102 under menu 1. Menu 1 itself has an empty href,
                // checked below, so it serves only as a parent.
                var add = menus.SelectToken("$[?(@.id == 1)].children[?(@.id == 102)]");
                Assert.Equal("Add form", (string)add["title"]);
                Assert.StartsWith("/DesktopModules/MVC/NorteNor_FormBuilder/Form/Add/?", (string)add["href"]);
                Assert.Equal("", (string)menus.Single(m => (int)m["id"] == 1)["href"]);
                // $..visible collects every visible flag at any depth, children included, and each
                // of them must be true for the administrator.
                Assert.All(menus.SelectTokens("$..visible"), v => Assert.True((bool)v));
            }
            finally
            {
                // The text is restored in finally so that a failed assertion does not leave the
                // override for later tests.
                SaveString("Records.Lang", "Records", Resources + "Admin.resx");
            }
        }

        [Fact]
        public void License_screens_show_the_trial_when_the_server_is_unreachable()
        {
            // With no licence server reachable, the response is a trial: a machine key, the
            // nine-day notice, the timeout message, and a licence file written to disk.
            var license = TestSite.Mvc("Admin", "GetLicense", null, "admin").Json;
            Assert.True((bool)license["success"]);
            var data = license["data"];
            Assert.False(string.IsNullOrEmpty((string)data["MachineKey"]));
            Assert.Contains(">Trial<", (string)data["ModuleEdition"]);
            Assert.Contains("Your Trial will expire in 9 days.", (string)data["ModuleEdition"]);
            Assert.Equal("It times out when requesting authorization server.", (string)data["ReturnMessage"]);
            // The expiry must lie between 9 and 10 days from now, which agrees with the "expire in
            // 9 days" text checked above.
            Assert.InRange(DateTime.Parse((string)data["ExpirationTime"]), DateTime.Now.AddDays(9), DateTime.Now.AddDays(10));
            Assert.True(File.Exists(TestSite.LicenseFile));

            // Activating in the same state keeps the same trial: the machine key and expiry match
            // GetLicense, and no renew button is shown while it is still valid.
            var active = TestSite.Mvc("Admin", "ActiveLicense", null, "admin", method: "POST").Json;
            Assert.Equal("Operation succeeded.", (string)active["msg"]);
            Assert.Equal((string)data["MachineKey"], (string)active["data"]["MachineKey"]);
            Assert.Equal((string)data["ExpirationTime"], (string)active["data"]["ExpirationTime"]);
            Assert.False((bool)active["data"]["ShowButton"]);
        }

        [Fact]
        public void An_expired_licence_shows_overdue_and_the_renew_button()
        {
            // BaseModuleName is set first because the licence store below is opened with it.
            AdminController c = Controller();
            c.BaseModuleName = "NorteNor.FormBuilder";
            AuthorizationEntity expired = c.FullTrial(VersionType.Trial);
            // Setting the expiry to yesterday makes the stored trial overdue. ActiveLicense then
            // reads this entry back from the store.
            expired.ExpirationTime = DateTime.Now.AddDays(-1);
            new AuthorizationControllerStore(c, c.BaseModuleName).StoreWriter(new List<AuthorizationEntity> { expired });

            var data = TestSite.Mvc("Admin", "ActiveLicense", null, "admin", method: "POST").Json["data"];
            Assert.Contains("It is overdue for this module!", (string)data["ModuleEdition"]);
            Assert.True((bool)data["ShowButton"]);
        }

        /// <summary>
        /// Lang reads the controller's .resx, GLang the module's ModuleResourceFile.resx (as the view helper and the
        /// API base name it); a missing text is returned and written back, a stored one is read.
        /// </summary>
        [Theory]
        [InlineData("Lang", "Admin.resx")]
        [InlineData("GLang", "ModuleResourceFile.resx")]
        public void Missing_texts_are_written_back_and_stored_ones_read(string method, string file)
        {
            // The key is the text with its spaces removed and ".Lang" appended: "Only the tests
            // say this" becomes Onlythetestssaythis.Lang. The file check below confirms this.
            const string text = "Only the tests say this", key = "Onlythetestssaythis.Lang";
            string path = TestSite.ModuleFolder + "App_LocalResources/" + file;
            // Any entry left by an earlier run is removed first, so the first call must find the
            // key missing and write it.
            if (File.Exists(path))
            {
                var doc = XDocument.Load(path);
                doc.Root.Elements("data").Where(d => (string)d.Attribute("name") == key).Remove();
                doc.Save(path);
            }
            AdminController c = Controller();
            Func<string> lang = () => method == "Lang" ? c.Lang(text) : c.GLang(text);

            // On the first call the key is absent, so the text itself comes back and the key is
            // added to the file.
            Assert.Equal(text, lang());
            Assert.Contains("\"" + key + "\"", File.ReadAllText(path));
            // Once a different value is stored under that key, the lookup returns the stored value
            // instead of the text passed in.
            SaveString(key, "Nur die Tests sagen das", Resources + file);
            Assert.Equal("Nur die Tests sagen das", lang());
        }

        [Fact]
        public void SharedLang_reads_shared_resources_and_writes_nothing_back()
        {
            // SharedLang("Cancel") resolves to the key Cancel.Text in the site's shared resource
            // file.
            SaveString("Cancel.Text", "Abbrechen", Localization.SharedResourceFile);
            AdminController c = Controller();
            Assert.Equal("Abbrechen", c.SharedLang("Cancel"));
            // A missing key yields null or empty rather than the fallback argument, and no entry
            // for it is added to the shared .resx.
            Assert.True(string.IsNullOrEmpty(c.SharedLang("NoSuchSharedKey", "fallback")));
            Assert.DoesNotContain("NoSuchSharedKey", File.ReadAllText(TestSite.Root + "App_GlobalResources/SharedResources.resx"));
        }
    }
}
