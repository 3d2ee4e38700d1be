// Job 6: submission records (HistoryRecord controller).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Mvc;
using DotNetNuke.Services.FileSystem;
using MiniExcelLibs;
using NorteNor.FormBuilder;
using NorteNor.FormBuilder.Controller;
using NorteNor.FormBuilder.Models;
using Xunit;

namespace NorteNor.Tests
{
    /// <summary>
    /// In the same 'site' collection as the other test classes, so these tests never run alongside
    /// theirs on the shared site.
    /// </summary>
    [Collection("site")]
    public class RecordTests
    {
        /// <summary>
        /// Every seeded form uses these elements. Export uses their titles as column headers, such
        /// as Email and CV.
        /// </summary>
        private const string Elements = "[{\"Name\":\"email\",\"Title\":\"Email\",\"Type\":\"text\"},{\"Name\":\"cv\",\"Title\":\"CV\",\"Type\":\"file\"},{\"Name\":\"send\",\"Title\":\"Send\",\"Type\":\"submit\"}]";

        public RecordTests()
        {
            TestSite.Reset();
            // Forms 1 and 2 active, 3 inactive; records 1-4 (record 1 by the registered user, record 2 only "Created").
            int contact = Form("Contact", FormStatus.Active), survey = Form("Survey", FormStatus.Active), old = Form("Old", FormStatus.Inactive);
            // Record 1 carries user id 3. Details resolves it to a user name, and the last test
            // deletes that user.
            Record(contact, "10.0.0.1", RecordStatus.Normal, "alice@example.com", userId: 3);
            Record(contact, "10.0.0.2", RecordStatus.Created, "bob@example.com");
            Record(survey, "10.0.1.1", RecordStatus.Normal, "carol@example.com");
            Record(old, "10.0.0.9", RecordStatus.Normal, "dave@example.com");
        }

        /// <summary>
        /// Writes the form straight through the repositories and stores the same element JSON under
        /// both Elements and ElementList. It returns the Id that Add sets on the model.
        /// </summary>
        private static int Form(string name, FormStatus status)
        {
            var form = new FormModel { PortalId = 0, Name = name, Status = status, CreatedTime = DateTime.UtcNow };
            FormRepository.Instance.Add(form);
            FormConfigRepository.Instance.SaveByFormId(new Dictionary<string, string> { { "Elements", Elements }, { "ElementList", Elements } }, 0, form.Id);
            return form.Id;
        }

        /// <summary>
        /// Adds a record together with two field values, email and cv. cv defaults to empty; it
        /// holds file ids in the upload test.
        /// </summary>
        private static void Record(int formId, string ip, RecordStatus status, string email, string cv = "", int userId = -1)
        {
            var record = new RecordModel { PortalId = 0, FormId = formId, UserId = userId, Status = status, IpAddress = ip, FormUrl = "http://localhost/contact", ReferringUrl = "", UserAgent = "tests", CreatedTime = DateTime.UtcNow };
            RecordRepository.Instance.Add(record);
            RecordDataRepository.Instance.SaveByRecordId(new Dictionary<string, string> { { "email", email }, { "cv", cv } }, 0, record.Id);
        }

        private static HistoryRecordController Controller(string action) => TestSite.Controller<HistoryRecordController>("HistoryRecord", action, user: "admin");

        private static List<IDictionary<string, object>> Export(string query)
        {
            // query reads 'formId&dataType&ids'. Appending '&&' guarantees at least three parts,
            // so '2' becomes form 2, dataType 'all' and ids ''.
            var parts = (query + "&&").Split('&');
            var result = (FileStreamResult)Controller("ExportData").ExportData(int.Parse(parts[0]), parts[1] == "" ? "all" : parts[1], parts[2]);
            // The returned sheet is read with MiniExcel, using its first row as headers, giving
            // one dictionary per exported record.
            return result.FileStream.Query(useHeaderRow: true).Cast<IDictionary<string, object>>().ToList();
        }

        [Fact]
        public void Records_are_listed_shown_exported_and_deleted()
        {
            // Form 1 has two records, one of them in Created status, and the list shows both.
            var list = TestSite.Mvc("HistoryRecord", "GetPagedList", "FormId=1", "admin").Json;
            Assert.Equal(2, (int)list["data"]["totalRecords"]);

            // Opening the details shows the registered user's name and marks the record as read.
            var details = (RecordDetailsUIOutput)((ViewResult)Controller("Details").Details(1)).Model;
            Assert.Equal("alice@example.com", details.RecordDatas.Single(x => x.Name == "email").Value);
            Assert.Equal("user", details.RecordItem.UserName);
            Assert.True(RecordRepository.Instance.Get(0, 1).IsRead);

            // Only record 1 is exported for form 1, because record 2 is not in Normal status.
            var rows = Export("1");
            Assert.Equal("alice@example.com", rows.Single()["Email"]);
            Assert.Equal("10.0.0.1", rows.Single()["Ip Address"]);

            // Delete takes one id and Deletes takes a comma-separated list. The data rows of the
            // deleted records go too, leaving only record 4.
            Assert.True((bool)TestSite.Mvc("HistoryRecord", "Delete", null, "admin", new Dictionary<string, string> { { "Id", "1" } }).Json["success"]);
            Assert.True((bool)TestSite.Mvc("HistoryRecord", "Deletes", null, "admin", new Dictionary<string, string> { { "Ids", "2,3" } }).Json["success"]);
            Assert.Equal(new long[] { 4 }, TestSite.Rows("SELECT Id FROM NorteNor_FormBuilder_Record").Select(r => (long)r["Id"]));
            Assert.Equal(new long[] { 4 }, TestSite.Rows("SELECT DISTINCT RecordId FROM NorteNor_FormBuilder_RecordData").Select(r => (long)r["RecordId"]));
        }

        [Theory]
        [InlineData("", 3, 3, 1)]                          // records of inactive forms are left out
        [InlineData("searchTerm=ALICE", 1, 1, 1)]          // field values
        [InlineData("searchTerm=survey", 1, 1, 1)]         // form name
        [InlineData("searchTerm=10.0.0.", 2, 2, 1)]        // IP address
        [InlineData("FormId=1&Status=0", 1, 1, 1)]
        [InlineData("PageSize=2&PageIndex=2", 1, 3, 2)]
        public void GetPagedList_filters_and_pages(string query, int onPage, int total, int pages)
        {
            // For PageSize=2 and PageIndex=2, the 3 listed records leave 1 on page 2 and give 2
            // pages. Record 4 never appears, because its form is inactive.
            var json = TestSite.Mvc("HistoryRecord", "GetPagedList", query, "admin").Json;
            Assert.Equal(onPage, (int)json["count"]);
            Assert.Equal(total, (int)json["data"]["totalRecords"]);
            Assert.Equal(pages, (int)json["data"]["totalPages"]);
        }

        [Theory]
        [InlineData("1&selected&1,2", 1)]   // only records in "Normal" status are exported
        [InlineData("1&selected&", 0)]      // "selected" without ids exports nothing
        [InlineData("2", 1)]
        public void ExportData_takes_the_chosen_normal_records(string query, int count)
        {
            Assert.Equal(count, Export(query).Count);
        }

        [Fact]
        public void ExportData_links_uploaded_files()
        {
            // The file sits in a folder path ending in form id 2, and the cv value holds a JSON
            // array of file ids. Export must turn that value into the request host plus the file's
            // URL.
            var folder = FolderManager.Instance.AddFolder(0, "NorteNor.FormBuilder/Uploads/2/");
            var file = FileManager.Instance.AddFile(folder, "cv.pdf", new MemoryStream(new byte[] { 1 }));
            Record(2, "10.0.1.2", RecordStatus.Normal, "erin@example.com", "[{\"FileId\":" + file.FileId + "}]");
            var cv = (string)Export("2").First(r => (string)r["Email"] == "erin@example.com")["CV"];
            Assert.Equal("http://localhost" + FileManager.Instance.GetUrl(file), cv);
        }

        [Fact]
        public void Details_of_an_unknown_record_shows_no_record()
        {
            // An unknown id still returns the view, but with a null RecordItem.
            var model = (RecordDetailsUIOutput)((ViewResult)Controller("Details").Details(99)).Model;
            Assert.Null(model.RecordItem);
        }

        [Fact]
        public void Details_of_a_record_whose_user_is_gone_show_no_name()
        {
            // Once the row of record 1's user is deleted, Details must show '--' in place of a
            // user name.
            TestSite.Execute("DELETE FROM Users WHERE UserID = 3");
            var model = (RecordDetailsUIOutput)((ViewResult)Controller("Details").Details(1)).Model;
            Assert.Equal("--", model.RecordItem.UserName);
        }
    }
}
