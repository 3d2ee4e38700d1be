// Jobs 10 (uploaded media, Web API File) and 11 (module settings, Web API Setting), dispatched in memory.
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using DotNetNuke.Services.FileSystem;
using Newtonsoft.Json.Linq;
using Xunit;

namespace NorteNor.Tests
{
    /// <summary>
    /// This class joins the "site" collection so it shares the single static TestSite serially with
    /// the other test classes.
    /// </summary>
    [Collection("site")]
    public class ApiTests
    {
        /// <summary>
        /// Every call gets this query so that the API can resolve the module it acts for.
        /// </summary>
        private const string Module = "moduleid=1&tabid=1";

        public ApiTests()
        {
            TestSite.Reset();
        }

        /// <summary>
        /// Physical folder under portal 0 where the module's uploads are stored.
        /// </summary>
        private static string Uploads => TestSite.PortalFolder + "NorteNor.FormBuilder/Uploads/";

        /// <summary>
        /// Builds "action?moduleid=1&amp;tabid=1" and appends "&amp;query" only when the query is
        /// non-empty. For example, Call(Get, "File/GetList", "PageSize=2") requests
        /// File/GetList?moduleid=1&amp;tabid=1&amp;PageSize=2. A JSON body is sent as UTF-8
        /// application/json, and the reply is parsed into a JObject.
        /// </summary>
        private static JObject Call(HttpMethod method, string action, string query, string json = null, string user = "admin") =>
            TestSite.Api(method, action + "?" + Module + (query == "" ? "" : "&" + query), user,
                json == null ? null : new StringContent(json, Encoding.UTF8, "application/json")).Json();

        /// <summary>
        /// Posts one three-byte file in the form field "file" as the administrator and parses the
        /// JSON reply.
        /// </summary>
        private static JObject Upload(string action, string fileName) =>
            TestSite.Api(HttpMethod.Post, action + "?" + Module, "admin",
                files: new[] { new TestSite.Upload("file", fileName, "application/octet-stream", new byte[] { 1, 2, 3 }) }).Json();

        [Fact]
        public void Media_is_uploaded_listed_and_deleted()
        {
            // The returned Url is the file's path under the portal's upload folder, and the file
            // exists on disk.
            Assert.Equal("/Portals/0/NorteNor.FormBuilder/Uploads/photo.png", (string)Upload("File/Upload", "photo.png")["data"]["Url"]);
            Assert.True((bool)Upload("File/UploadByEdit", "notes.txt")["success"]);
            Assert.True(File.Exists(Uploads + "photo.png"));

            var files = Call(HttpMethod.Get, "File/GetList", "")["data"];
            // data.count is the number of stored files. The Ids are picked by name for the two
            // deletes below.
            Assert.Equal(2, (int)files["count"]);
            int photo = (int)files["data"].Single(f => (string)f["Name"] == "photo.png")["Id"];
            int notes = (int)files["data"].Single(f => (string)f["Name"] == "notes.txt")["Id"];

            // Delete takes one FileId and removes the physical file. Deletes takes FileIds, and
            // once it has run the list is empty.
            Assert.True((bool)Call(HttpMethod.Delete, "File/Delete", "FileId=" + photo)["success"]);
            Assert.False(File.Exists(Uploads + "photo.png"));
            Assert.True((bool)Call(HttpMethod.Delete, "File/Deletes", "FileIds=" + notes)["success"]);
            Assert.Equal(0, (int)Call(HttpMethod.Get, "File/GetList", "")["data"]["count"]);
        }

        [Theory]
        [InlineData("report.pdf", true)]
        [InlineData("setup.exe", false)]    // not on the host's list of allowed extensions
        [InlineData("README", false)]       // no extension
        [InlineData(null, false)]           // nothing posted
        public void Upload_takes_allowed_files_only(string fileName, bool ok)
        {
            // A null name sends a bare POST with no file at all, instead of going through Upload.
            var json = fileName == null ? Call(HttpMethod.Post, "File/Upload", "") : Upload("File/Upload", fileName);
            Assert.Equal(ok, (bool)json["success"]);
            // The folder may not exist when nothing was accepted, so a missing folder counts as
            // zero files.
            Assert.Equal(ok ? 1 : 0, Directory.Exists(Uploads) ? Directory.GetFiles(Uploads).Length : 0);
        }

        [Theory]
        [InlineData("searchTerm=CAT", 1, 1)]
        [InlineData("FileType=image", 2, 2)]
        [InlineData("FileType=document&searchTerm=rep", 1, 1)]
        [InlineData("PageSize=2&PageIndex=2", 1, 3)]
        public void GetList_searches_filters_and_pages(string query, int onPage, int total)
        {
            // Two images and one document, which the inline cases search and filter.
            foreach (string name in new[] { "cat.png", "dog.jpg", "report.pdf" })
            {
                Upload("File/Upload", name);
            }
            // The outer count is the number of rows on the page, and data.count is the total that
            // match. PageSize=2&PageIndex=2 over three files gives one row with a total of 3.
            // searchTerm=CAT finds cat.png, so the search ignores case.
            var json = Call(HttpMethod.Get, "File/GetList", query);
            Assert.Equal(onPage, (int)json["count"]);
            Assert.Equal(total, (int)json["data"]["count"]);
        }

        [Fact]
        public void Files_outside_the_module_folder_are_not_deleted()
        {
            // Adds a file in the portal's Images folder, outside the module's Uploads folder.
            IFileInfo logo = FileManager.Instance.AddFile(FolderManager.Instance.AddFolder(0, "Images/"), "logo.png", new MemoryStream(new byte[] { 1 }));
            // Delete must report failure. The Deletes reply is not checked; only that the file
            // survives on disk and in the file manager.
            Assert.False((bool)Call(HttpMethod.Delete, "File/Delete", "FileId=" + logo.FileId)["success"]);
            Call(HttpMethod.Delete, "File/Deletes", "FileIds=" + logo.FileId);
            Assert.True(File.Exists(TestSite.PortalFolder + "Images/logo.png"));
            Assert.NotNull(FileManager.Instance.GetFile(logo.FileId));
        }

        [Fact]
        public void Module_settings_and_schedules_are_saved()
        {
            // Modify stores each JSON property under the Mail prefix. GetDictList returns the
            // values as strings, so Port 25 comes back as "25".
            Assert.True((bool)Call(HttpMethod.Post, "Setting/Modify", "Prefix=Mail", "{\"Host\":\"smtp.example.com\",\"Port\":25}")["success"]);
            var mail = Call(HttpMethod.Get, "Setting/GetDictList", "Prefix=Mail")["data"];
            Assert.Equal(new JObject { ["Host"] = "smtp.example.com", ["Port"] = "25" }, mail, JToken.EqualityComparer);

            // Schedules and host settings are the host's: an administrator is refused and nothing is saved.
            var refused = TestSite.Api(HttpMethod.Post, "Setting/ModifyScheduler?" + Module + "&Prefix=Scheduler", "admin",
                new StringContent("{\"ExpireCheckEnable\":true}", Encoding.UTF8, "application/json"));
            Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
            // An empty Schedule table shows that the refused call wrote nothing.
            Assert.Empty(TestSite.Rows("SELECT ScheduleID FROM Schedule"));

            // As host the call is saved. The rows below hold the posted values for the expire
            // check (1, 5, h). The cancel-order schedule, which the body does not mention, is
            // written as 0, 10, m.
            Call(HttpMethod.Post, "Setting/ModifyScheduler", "Prefix=Scheduler",
                "{\"ExpireCheckEnable\":true,\"ExpireCheckTimeLapse\":5,\"ExpireCheckMeasurement\":\"h\",\"ExpireNotifyEnable\":true,\"Secret\":\"s3cret\"}", "host");
            var schedules = TestSite.Rows("SELECT TypeFullName, Enabled, TimeLapse, TimeLapseMeasurement FROM Schedule ORDER BY ScheduleID");
            Assert.Equal(new[]
            {
                "NorteNor.FormBuilder.ExpireCheckScheduler,NorteNor.FormBuilder 1 5 h",
                "NorteNor.FormBuilder.CancelOrderScheduler,NorteNor.FormBuilder 0 10 m"
            }, schedules.Select(r => string.Join(" ", r.Values())));
            // The posted Secret is stored as a host setting. The expire-notify URL starts with the
            // request's host and the module's API path, and the cancel-order URL stays empty.
            Assert.Equal("s3cret", Host("MagaMail.Task.Secret"));
            Assert.StartsWith("http://localhost/DesktopModules/NorteNor_FormBuilder/Api/Task/ExpireNotify/", Host("MagaMail.Task.ExpireNotifyUrl"));
            Assert.Equal("", Host("MagaMail.Task.CancelOrderUrl"));
        }

        [Fact]
        public void ModifyScheduler_updates_the_existing_schedule()
        {
            // The second call must change the existing expire-check row. Single below fails if a
            // second row was added instead.
            Call(HttpMethod.Post, "Setting/ModifyScheduler", "Prefix=Scheduler", "{\"ExpireCheckEnable\":true}", "host");
            Call(HttpMethod.Post, "Setting/ModifyScheduler", "Prefix=Scheduler", "{\"ExpireCheckEnable\":false,\"ExpireCheckTimeLapse\":30}", "host");
            var row = TestSite.Rows("SELECT Enabled, TimeLapse FROM Schedule WHERE TypeFullName LIKE '%ExpireCheck%'").Single();
            Assert.Equal("0 30", string.Join(" ", row.Values()));
        }

        /// <summary>
        /// Reads one host setting by name. Single fails if the setting is missing or appears twice.
        /// </summary>
        private static string Host(string name) => (string)TestSite.Rows("SELECT SettingValue FROM HostSettings WHERE SettingName = @0", name).Single()["SettingValue"];
    }
}
