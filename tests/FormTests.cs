/*
 * Drives the Form controller's actions as the admin user through MVC dispatch, then checks both
 * the JSON replies and the database rows they leave behind. The constructor resets the shared test
 * site, which the tests rely on whenever they expect a single row in a whole table. Call
 * serializes an anonymous body to JSON and returns the parsed reply. AddForm and Names are built
 * on Call, and AddForm is internal so other test classes can create forms the same way. Most tests
 * chain Add, DesignToSave and one more action, then query the tables directly to see what was
 * stored.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace NorteNor.Tests
{
    /// <summary>
    /// Job 1: forms (Form controller) as an administrator, through MVC dispatch.
    /// </summary>
    [Collection("site")]
    public class FormTests
    {
        public FormTests()
        {
            // xUnit creates a new instance for every test, so this reset runs before each one;
            // assertions such as Single() over a whole table depend on it.
            TestSite.Reset();
        }

        /// <summary>
        /// The body is serialized to JSON only when one is given. A null body sends no JSON
        /// payload, as for Copy, which passes its id in the query and sets method to POST instead.
        /// </summary>
        private static JObject Call(string action, string query = null, object body = null, string method = null)
        {
            return TestSite.Mvc("Form", action, query, "admin", json: body == null ? null : JsonConvert.SerializeObject(body), method: method).Json;
        }

        /// <summary>
        /// Fails the calling test with the server's msg when success is false, so callers can use
        /// the returned id directly; other test classes in this assembly reuse it.
        /// </summary>
        internal static int AddForm(string name)
        {
            JObject r = Call("Add", body: new { Name = name });
            Assert.True((bool)r["success"], (string)r["msg"]);
            return (int)r["data"]["Id"];
        }

        /// <summary>
        /// Returns the Name of each form on the requested list page, in the order the server sent
        /// them; the rows sit under data.data of the reply.
        /// </summary>
        private static List<string> Names(string query)
        {
            return Call("GetPagedList", query)["data"]["data"].Select(f => (string)f["Name"]).ToList();
        }

        [Fact]
        public void AddGivesActiveFormWithAdminNotification()
        {
            int id = AddForm("Contact");

            // After the reset the form table must hold exactly this one row, created with Status 1
            // and UserId 2.
            JObject form = TestSite.Rows("SELECT * FROM NorteNor_FormBuilder_Form").Single();
            Assert.Equal(id, (int)form["Id"]);
            Assert.Equal(1, (int)form["Status"]);
            Assert.Equal(2, (int)form["UserId"]);
            // Add must also create one mail template for the new form, whose body carries the
            // [Record#AllData] token and which starts enabled.
            JObject mail = TestSite.Rows("SELECT * FROM NorteNor_FormBuilder_MailTemplate WHERE FormId = @0", id).Single();
            Assert.Equal("Admin notification", (string)mail["Name"]);
            Assert.Equal("New submission to [Form#Name]", (string)mail["MailSubject"]);
            Assert.Contains("[Record#AllData]", (string)mail["MailBody"]);
            Assert.Equal("host@example.com", (string)mail["MailTo"]);
            Assert.True((bool)mail["Status"]);
        }

        [Theory]
        [InlineData("", false)]
        [InlineData("   ", false)]
        [InlineData(100, true)]
        [InlineData(101, false)]
        public void AddChecksTheName(object name, bool ok)
        {
            // An int argument stands for a name of that many 'n' characters, so a 100-character
            // name is accepted and a 101-character one rejected; empty and blank names fail too.
            JObject r = Call("Add", body: new { Name = name is int ? new string('n', (int)name) : (string)name });
            Assert.Equal(ok, (bool)r["success"]);
            // A rejected name must leave no form row, and an accepted one exactly one.
            Assert.Equal(ok ? 1 : 0, TestSite.Rows("SELECT Id FROM NorteNor_FormBuilder_Form").Count);
        }

        [Fact]
        public void DesignIsSavedAndLoadedWithTokens()
        {
            int id = AddForm("Contact");
            // This dictionary must come back unchanged as data.data from DesignToGet.
            var configs = new Dictionary<string, string> { { "Elements", "[]" }, { "RedirectUrl", "/thanks" } };
            // The HTML embeds the form's own id and must be read back verbatim.
            JObject saved = Call("DesignToSave", "FormId=" + id, new { Name = "Contact us", FormHTML = "<div id=\"FormBuilder-" + id + "\"></div>", Configs = configs });
            Assert.True((bool)saved["success"], (string)saved["msg"]);

            JObject got = Call("DesignToGet", "FormId=" + id);
            Assert.True((bool)got["success"], (string)got["msg"]);
            Assert.Equal("Contact us", (string)got["data"]["form"]["Name"]);
            Assert.Equal("<div id=\"FormBuilder-" + id + "\"></div>", (string)got["data"]["formhtml"]);
            Assert.Equal(configs, got["data"]["data"].ToObject<Dictionary<string, string>>());
            Assert.Contains(got["data"]["tokens"], t => (string)t["Value"] == "[Record#AllData]");
            Assert.Equal(12, got["data"]["tokens"].Count());

            // An unknown form id makes DesignToGet fail, and an empty name makes DesignToSave
            // fail.
            Assert.False((bool)Call("DesignToGet", "FormId=999")["success"]);
            Assert.False((bool)Call("DesignToSave", "FormId=" + id, new { Name = "", Configs = configs })["success"]);
        }

        [Fact]
        public void ListFiltersStatusSearchAndPages()
        {
            int a = AddForm("Alpha");
            AddForm("Beta");
            AddForm("Alphabet");
            // Deactivating Alpha splits the forms: Status=1 lists the two others, Status=0 lists
            // Alpha alone, and Status=-1 lists all of them.
            Assert.True((bool)Call("ChangeStatus", body: new { Id = a, Status = false })["success"]);

            // The expected orders put the most recently added form first. With all three forms and
            // PageSize 2, page 1 holds Alphabet and Beta and page 2 holds only Alpha, which gives
            // totalPages 2.
            Assert.Equal(new[] { "Alphabet", "Beta" }, Names("Status=1"));
            Assert.Equal(new[] { "Alpha" }, Names("Status=0"));
            Assert.Equal(new[] { "Alphabet", "Alpha" }, Names("Status=-1&searchTerm=Alpha"));
            JObject page = Call("GetPagedList", "Status=-1&PageIndex=2&PageSize=2");
            Assert.Equal(3, (int)page["data"]["totalRecords"]);
            Assert.Equal(2, (int)page["data"]["totalPages"]);
            Assert.Equal(new[] { "Alpha" }, page["data"]["data"].Select(f => (string)f["Name"]));
        }

        [Fact]
        public void DeleteMovesToTrashThenRemoves()
        {
            int id = AddForm("Contact");
            // Saving a design gives the form config rows, which are used below to tell trashing,
            // which keeps them, from removal, which drops them.
            Call("DesignToSave", "FormId=" + id, new { Name = "Contact", FormHTML = "<p/>", Configs = new { Elements = "[]" } });

            // The first Delete only moves the form to Status 2, the trash, and its config rows
            // stay.
            Assert.True((bool)Call("Delete", body: new { Id = id })["success"]);
            Assert.Equal(new[] { "Contact" }, Names("Status=2"));
            Assert.NotEmpty(TestSite.Rows("SELECT Id FROM NorteNor_FormBuilder_FormConfig WHERE FormId = @0", id));

            // A second Delete on the trashed form removes the form and all its config rows. A
            // third Delete then finds nothing and fails.
            Assert.True((bool)Call("Delete", body: new { Id = id })["success"]);
            Assert.Empty(TestSite.Rows("SELECT Id FROM NorteNor_FormBuilder_Form"));
            Assert.Empty(TestSite.Rows("SELECT Id FROM NorteNor_FormBuilder_FormConfig"));
            Assert.False((bool)Call("Delete", body: new { Id = id })["success"]);
        }

        [Fact]
        public void CopyTakesConfigsAndMailTemplatesUnderTheNewId()
        {
            int id = AddForm("Contact");
            // The HTML and Elements embed the source id in element ids and names. Empty is a blank
            // config value.
            Call("DesignToSave", "FormId=" + id, new { Name = "Contact", FormHTML = "<div id=\"FormBuilder-" + id + "\"><input name=\"text_" + id + "_1\"></div>", Configs = new { Elements = "[{\"Name\":\"email_" + id + "_2\",\"Type\":\"email\"}]", Empty = " " } });

            // Copy takes the source id in the query and is posted without a body. Each copy of the
            // same source gets the next ' Copy n' suffix, so 1 and then 2.
            JObject copy = Call("Copy", "FormId=" + id, method: "POST");
            Assert.True((bool)copy["success"], (string)copy["msg"]);
            int copyId = (int)copy["data"]["Id"];
            Assert.Equal("Contact Copy 1", (string)copy["data"]["Name"]);
            Assert.Equal("Contact Copy 2", (string)Call("Copy", "FormId=" + id, method: "POST")["data"]["Name"]);

            // The copy keeps only Elements and FormHTML, so the blank Empty value is not carried
            // over. Every embedded source id is rewritten to the copy's id, so text_{id}_1 becomes
            // text_{copyId}_1.
            var configs = TestSite.Rows("SELECT Name, Value FROM NorteNor_FormBuilder_FormConfig WHERE FormId = @0", copyId).ToDictionary(r => (string)r["Name"], r => (string)r["Value"]);
            Assert.Equal(new[] { "Elements", "FormHTML" }, configs.Keys.OrderBy(k => k));
            Assert.Equal("<div id=\"FormBuilder-" + copyId + "\"><input name=\"text_" + copyId + "_1\"></div>", configs["FormHTML"]);
            Assert.Equal("[{\"Name\":\"email_" + copyId + "_2\",\"Type\":\"email\"}]", configs["Elements"]);
            // The copy gets its own mail template, while the source still has its single one.
            Assert.Equal("Admin notification", (string)TestSite.Rows("SELECT Name FROM NorteNor_FormBuilder_MailTemplate WHERE FormId = @0", copyId).Single()["Name"]);
            Assert.Single(TestSite.Rows("SELECT Id FROM NorteNor_FormBuilder_MailTemplate WHERE FormId = @0", id));
        }

        [Fact]
        public void ExportedFormsImportUnderFreeNames()
        {
            int id = AddForm("Contact");
            Call("DesignToSave", "FormId=" + id, new { Name = "Contact", FormHTML = "<div id=\"FormBuilder-" + id + "\"></div>", Configs = new { Elements = "[]" } });

            // ExportData answers with a JSON file download rather than a JSON reply, so the result
            // is inspected as a FileContentResult.
            TestSite.Response export = TestSite.Mvc("Form", "ExportData", "DataType=all", "admin");
            var file = Assert.IsType<FileContentResult>(export.Result);
            Assert.Equal("application/json", file.ContentType);
            Assert.StartsWith("export_data_all_", file.FileDownloadName);
            JArray forms = JArray.Parse(Encoding.UTF8.GetString(file.FileContents));
            Assert.Equal("Contact", (string)forms.Single()["Name"]);
            // 'selected' with an empty Ids list exports an empty array.
            Assert.Empty(JArray.Parse(Encoding.UTF8.GetString(((FileContentResult)TestSite.Mvc("Form", "ExportData", "DataType=selected&Ids=", "admin").Result).FileContents)));

            // The import file holds two forms: one renamed Survey, and a clone named Contact,
            // which clashes with the existing form.
            forms[0]["Name"] = "Survey";
            forms.Add(forms[0].DeepClone());
            forms[1]["Name"] = "Contact";
            JObject r = TestSite.Mvc("Form", "ImportData", null, "admin", files: new[] { new TestSite.Upload("file", "forms.json", "application/json", Encoding.UTF8.GetBytes(forms.ToString())) }).Json;
            Assert.True((bool)r["success"], (string)r["msg"]);
            // data carries the number of forms imported.
            Assert.Equal(2, (int)r["data"]);

            var imported = TestSite.Rows("SELECT Id, Name FROM NorteNor_FormBuilder_Form WHERE Id <> @0 ORDER BY Id", id);
            // The clashing name is imported as 'Contact Copy 1', the way Copy names copies. Its
            // FormHTML id is rewritten to the new form's id, and the imported form also gets one
            // mail template.
            Assert.Equal(new[] { "Survey", "Contact Copy 1" }, imported.Select(f => (string)f["Name"]));
            int newId = (int)imported[1]["Id"];
            Assert.Equal("<div id=\"FormBuilder-" + newId + "\"></div>", (string)TestSite.Rows("SELECT Value FROM NorteNor_FormBuilder_FormConfig WHERE FormId = @0 AND Name = 'FormHTML'", newId).Single()["Value"]);
            Assert.Single(TestSite.Rows("SELECT Id FROM NorteNor_FormBuilder_MailTemplate WHERE FormId = @0", newId));

            // The same content uploaded as a .txt file with type text/plain is refused.
            Assert.False((bool)TestSite.Mvc("Form", "ImportData", null, "admin", files: new[] { new TestSite.Upload("file", "forms.txt", "text/plain", Encoding.UTF8.GetBytes(forms.ToString())) }).Json["success"]);
        }

        [Fact]
        public void PortalTabsListThePages()
        {
            // With includeNoneSpecified=false, the list holds only the test site's single page, id
            // 1 named Home.
            JObject r = Call("GetPortalTabs", "includeNoneSpecified=false");
            Assert.True((bool)r["success"]);
            var tab = Assert.Single(r["data"]);
            Assert.Equal(1, (int)tab["id"]);
            Assert.Equal("Home", (string)tab["localizedName"]);
        }
    }
}
