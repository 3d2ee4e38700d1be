// Job 7: mail templates per form (FormMail controller) and the module's named templates (Admin controller).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace NorteNor.Tests
{
    /// <summary>
    /// Sharing the 'site' collection with the other test classes makes xUnit run them one at a time
    /// against the one test site.
    /// </summary>
    [Collection("site")]
    public class MailTemplateTests
    {
        /// <summary>
        /// Both a fresh per-form template and an unsaved named module template are expected to
        /// carry this subject.
        /// </summary>
        private const string DefaultSubject = "New submission to [Form#Name]";

        public MailTemplateTests()
        {
            // Runs before each test, so the template table starts empty and counts such as total 1
            // hold.
            TestSite.Reset();
        }

        /// <summary>
        /// Turns alternating key and value arguments into a dictionary. A repeated key keeps its
        /// last value.
        /// </summary>
        private static Dictionary<string, string> Form(params string[] pairs)
        {
            var form = new Dictionary<string, string>();
            for (int i = 0; i < pairs.Length; i += 2)
            {
                form[pairs[i]] = pairs[i + 1];
            }
            return form;
        }

        /// <summary>
        /// The pairs go out as a JSON object of strings, so ids and booleans such as 'false' are
        /// sent as text.
        /// </summary>
        private static JObject Post(string controller, string action, string query, params string[] pairs) => TestSite.Mvc(controller, action, query, "admin", json: JsonConvert.SerializeObject(Form(pairs))).Json;

        /// <summary>
        /// Sends the query only, with no body.
        /// </summary>
        private static JObject Get(string controller, string action, string query) => TestSite.Mvc(controller, action, query, "admin").Json;

        [Fact]
        public void Form_mail_templates_are_created_listed_changed_and_deleted()
        {
            // TemplateId 0 asks for an unsaved template, prefilled with the default subject and a
            // body carrying [Record#AllData].
            var fresh = Get("FormMail", "GetMailTemplate", "TemplateId=0&FormId=1")["data"];
            Assert.Equal(DefaultSubject, (string)fresh["MailSubject"]);
            Assert.Contains("[Record#AllData]", (string)fresh["MailBody"]);

            int id = (int)Post("FormMail", "SaveMailTemplate", "FormId=1", "Name", "Admin notice", "MailTo", "boss@example.com", "MailSubject", "New [Form#Name]", "MailBody", "<p>Hi</p>")["data"]["Id"];
            var list = Get("FormMail", "GetPagedList", "FormId=1")["data"];
            Assert.Equal(1, (int)list["total"]);
            Assert.Equal("New [Form#Name]", (string)Get("FormMail", "GetMailTemplate", "TemplateId=" + id + "&FormId=1")["data"]["MailSubject"]);

            // Status 'false' disables the template, as its stored Status column shows. Delete then
            // removes its row.
            Assert.True((bool)Post("FormMail", "ChangeStatus", null, "Id", id.ToString(), "Status", "false")["success"]);
            Assert.False((bool)TestSite.Rows("SELECT Status FROM NorteNor_FormBuilder_MailTemplate WHERE Id = @0", id).Single()["Status"]);
            Assert.True((bool)Post("FormMail", "Delete", null, "Id", id.ToString())["success"]);
            Assert.Empty(TestSite.Rows("SELECT Id FROM NorteNor_FormBuilder_MailTemplate"));
        }

        [Fact]
        public void SaveMailTemplate_needs_a_recipient_and_an_edit_keeps_its_form()
        {
            // A blank MailTo is refused, and nothing is stored.
            Assert.False((bool)Post("FormMail", "SaveMailTemplate", "FormId=1", "Name", "No one", "MailTo", " ", "MailSubject", "S")["success"]);
            Assert.Empty(TestSite.Rows("SELECT Id FROM NorteNor_FormBuilder_MailTemplate"));

            int id = (int)Post("FormMail", "SaveMailTemplate", "FormId=1", "Name", "A", "MailTo", "a@example.com", "MailSubject", "S")["data"]["Id"];
            // Saving with an existing Id updates that template: Name and MailTo change, but FormId
            // stays 1 even though the query says FormId=2.
            Post("FormMail", "SaveMailTemplate", "FormId=2", "Id", id.ToString(), "Name", "B", "MailTo", "b@example.com", "MailSubject", "S2");
            var row = TestSite.Rows("SELECT FormId, Name, MailTo FROM NorteNor_FormBuilder_MailTemplate").Single();
            Assert.Equal(new JObject { ["FormId"] = 1L, ["Name"] = "B", ["MailTo"] = "b@example.com" }, row, JToken.EqualityComparer);
        }

        [Theory]
        [InlineData("FormId=1", 2)]
        [InlineData("FormId=1&searchTerm=Admin", 1)]
        [InlineData("FormId=1&Status=0", 1)]
        [InlineData("FormId=1&Status=1&searchTerm=Customer", 0)]
        [InlineData("FormId=2", 1)]
        [InlineData("FormId=1&PageSize=1&PageIndex=2", 1)]
        public void GetPagedList_filters_by_form_name_and_status(string query, int onPage)
        {
            // Three templates are stored: two for form 1, of which 'Customer copy' is disabled,
            // and one for form 2. So Status=0 finds only the disabled one, Status=1 with
            // 'Customer' finds none, and PageSize=1 page 2 holds the second of form 1's two.
            Post("FormMail", "SaveMailTemplate", "FormId=1", "Name", "Admin notice", "MailTo", "a@example.com", "MailSubject", "S");
            Post("FormMail", "SaveMailTemplate", "FormId=1", "Name", "Customer copy", "MailTo", "[Field#email]", "MailSubject", "S", "Status", "false");
            Post("FormMail", "SaveMailTemplate", "FormId=2", "Name", "Other form", "MailTo", "a@example.com", "MailSubject", "S");
            var json = Get("FormMail", "GetPagedList", query);
            // count is the number of rows on the returned page and must equal the length of
            // data.list.
            Assert.Equal(onPage, (int)json["count"]);
            Assert.Equal(onPage, ((JArray)json["data"]["list"]).Count);
        }

        [Theory]
        [InlineData("Delete", "0", "Invalid form request parameters")]
        [InlineData("Delete", "42", "The current form does not exist")]
        [InlineData("ChangeStatus", "0", "Invalid form request parameters")]
        [InlineData("ChangeStatus", "42", "The current form does not exist")]
        public void Delete_and_ChangeStatus_refuse_bad_ids(string action, string id, string message)
        {
            // Id 0 gives the invalid-parameters message and an id with no row gives the not-exists
            // message, for Delete and ChangeStatus alike; the Status pair matters only to
            // ChangeStatus.
            var json = Post("FormMail", action, null, "Id", id, "Status", "true");
            Assert.False((bool)json["success"]);
            Assert.Equal(message, (string)json["msg"]);
        }

        [Fact]
        public void Named_module_templates_default_then_save_and_update()
        {
            // A name with no saved template yields Id -1 and the default subject.
            var fresh = Get("Admin", "GetMailTemplate", "Name=Notice.Default")["data"];
            Assert.Equal(-1, (int)fresh["Id"]);
            Assert.Equal(DefaultSubject, (string)fresh["MailSubject"]);

            // The first save stores the named template. A second save under the same name updates
            // that row, so one row remains, with FormId 0 and the new subject.
            Post("Admin", "SaveMailTemplate", null, "Name", "Notice.Default", "MailTo", "a@example.com", "MailSubject", "Own subject", "MailBody", "B");
            var saved = Get("Admin", "GetMailTemplate", "Name=Notice.Default")["data"];
            Assert.True((int)saved["Id"] > 0);
            Assert.Equal("Own subject", (string)saved["MailSubject"]);

            Post("Admin", "SaveMailTemplate", null, "Name", "Notice.Default", "MailTo", "a@example.com", "MailSubject", "Changed", "MailBody", "B");
            var row = TestSite.Rows("SELECT Id, FormId, MailSubject FROM NorteNor_FormBuilder_MailTemplate").Single();
            Assert.Equal(new JObject { ["Id"] = (long)(int)saved["Id"], ["FormId"] = 0L, ["MailSubject"] = "Changed" }, row, JToken.EqualityComparer);
        }

        /// <summary>
        /// A missing text is written for the request's language, and read back in it once translated;
        /// without a language the portal's default text stays.
        /// </summary>
        [Fact]
        public void TextsAreWrittenAndReadInTheRequestsLanguage()
        {
            string file = TestSite.ModuleFolder + "App_LocalResources/FormMail.fr-FR.resx";
            // With these resource files removed, asking in fr-FR must write the missing text into
            // FormMail.fr-FR.resx, which the next step reads.
            File.Delete(file);
            File.Delete(TestSite.ModuleFolder + "App_LocalResources/FormMail.resx");
            File.Delete(TestSite.ModuleFolder + "App_LocalResources/FormMail.xx-ZZ.resx");
            // ChangeStatus with Id 0 fails with the invalid-parameters text, so the reply's msg
            // shows which language's text was used.
            string Ask(string query) => (string)Post("FormMail", "ChangeStatus", query, "Id", "0")["msg"];

            Assert.Equal("Invalid form request parameters", Ask("language=fr-FR"));
            // The file written by the first request is edited to hold a French value, and its
            // write time is moved forward; the same request must then return the French text.
            File.WriteAllText(file, File.ReadAllText(file).Replace("<value>Invalid form request parameters</value>", "<value>Paramètres invalides</value>"));
            File.SetLastWriteTimeUtc(file, System.DateTime.UtcNow.AddSeconds(2));
            Assert.Equal("Paramètres invalides", Ask("language=fr-FR"));
            // xx-ZZ is not a culture, so the default text comes back and no file is made for it. A
            // request with no language also gets the default text.
            Assert.Equal("Invalid form request parameters", Ask("language=xx-ZZ"));
            Assert.False(File.Exists(TestSite.ModuleFolder + "App_LocalResources/FormMail.xx-ZZ.resx"));   // no culture, no file
            Assert.Equal("Invalid form request parameters", Ask(null));
        }
    }
}
