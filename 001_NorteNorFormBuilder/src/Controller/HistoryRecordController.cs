/*
 * Lists, shows, deletes and exports stored form submission records for the current portal, using
 * repositories for forms, form configuration, records and record field values. The list action
 * keeps only records of active forms, then applies search, form and status filters. The details
 * action joins the form's element definitions with the record's saved values and marks the record
 * as read. The delete actions wrap repository deletes in a DataContext transaction, and the export
 * action turns each record into a dictionary row keyed by element title and writes it out as an
 * xlsx download.
 */
using NorteNor.Modules.ModuleAnalyzing;
using NorteNor.FormBuilder.Models;
using DotNetNuke.Collections;
using DotNetNuke.Data;
using DotNetNuke.Entities.Modules.Actions;
using DotNetNuke.Framework;
using DotNetNuke.Services.FileSystem;
using DotNetNuke.UI.WebControls;
using DotNetNuke.Web.Mvc.Framework.ActionFilters;
using Mapster;
using MiniExcelLibs;
using MiniExcelLibs.OpenXml;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Mvc;

namespace NorteNor.FormBuilder.Controller
{
    /// <summary>
    /// These attributes apply to every action; the JSON actions also carry their own MvcAuthorize
    /// marked as ControllerType.Api.
    /// </summary>
    [MvcAuthorize]
    [DnnHandleError]
    public class HistoryRecordController : MvcControllerBase
    {
        private readonly IMailTemplateRepository _mailTemplateRepository;
        private readonly IFormRepository _formRepository;
        private readonly IFormConfigRepository _formConfigRepository;
        private readonly IRecordRepository _recordRepository;
        private readonly IRecordDataRepository _recordDataRepository;

        /// <summary>
        /// Resolves the default repository implementations through ServiceLocator and passes them
        /// to the injecting constructor, which also accepts substitutes.
        /// </summary>
        public HistoryRecordController()
            : this(ServiceLocator<IMailTemplateRepository, MailTemplateRepository>.Instance,
                ServiceLocator<IFormRepository, FormRepository>.Instance,
                ServiceLocator<IFormConfigRepository, FormConfigRepository>.Instance,
                ServiceLocator<IRecordRepository, RecordRepository>.Instance,
                ServiceLocator<IRecordDataRepository, RecordDataRepository>.Instance)
        { }

        public HistoryRecordController(
            IMailTemplateRepository mailTemplateRepository,
            IFormRepository formRepository,
            IFormConfigRepository formConfigRepository,
            IRecordRepository recordRepository,
            IRecordDataRepository recordDataRepository)
        {
            ModuleActions = new ModuleActionCollection();

            // Each dependency is checked before assignment, so a missing repository fails when the
            // controller is built rather than on first use.
            DotNetNuke.Common.Requires.NotNull(mailTemplateRepository);
            DotNetNuke.Common.Requires.NotNull(formRepository);
            DotNetNuke.Common.Requires.NotNull(formConfigRepository);
            DotNetNuke.Common.Requires.NotNull(recordRepository);
            DotNetNuke.Common.Requires.NotNull(recordDataRepository);

            _mailTemplateRepository = mailTemplateRepository;
            _formRepository = formRepository;
            _formConfigRepository = formConfigRepository;
            _recordRepository = recordRepository;
            _recordDataRepository = recordDataRepository;
        }

        #region "Api Methods"

        /// <summary>
        /// Filters are combined with AND. A FormId of zero or less, or a negative Status, means
        /// that filter is not applied. The page is ordered newest first by CreatedTime.
        /// </summary>
        [HttpGet]
        [MvcAuthorize(ControllerType = ControllerType.Api)]
        public RESTfulResult GetPagedList(string searchTerm = "", int FormId = 0, int Status = -1, int PageIndex = 1, int PageSize = 10)
        {
            // The ids of active forms are loaded into a list so the record query can test
            // membership. Records of inactive forms are never listed.
            var Forms = _formRepository.GetQueryable(PortalId)
                    .Where(x => x.Status == FormStatus.Active)
                    .Select(x => x.Id).ToList();

            var query = _recordRepository.GetQueryable(PortalId)
                .Where(x => Forms.Contains(x.FormId));

            if (!searchTerm.IsNullOrEmpty())
            {
                // A record matches if any of the four request columns contains the term, ignoring
                // case, or if SearchLikeAny finds the term in its saved field values or its form.
                query = query.Where(r =>
                    r.IpAddress.Contains(searchTerm, StringComparison.OrdinalIgnoreCase)
                    || r.FormUrl.Contains(searchTerm, StringComparison.OrdinalIgnoreCase)
                    || r.ReferringUrl.Contains(searchTerm, StringComparison.OrdinalIgnoreCase)
                    || r.UserAgent.Contains(searchTerm, StringComparison.OrdinalIgnoreCase)
                    || _recordDataRepository.SearchLikeAny(r.PortalId, r.Id, searchTerm)
                    || _formRepository.SearchLikeAny(r.PortalId, r.FormId, searchTerm)
                    );
            }

            if (FormId > 0)
            {
                query = query.Where(r => r.FormId == FormId);
            }

            if (Status >= 0)
            {
                // Status is compared as an int, so callers send the enum's numeric value.
                query = query.Where(r => (int)r.Status == Status);
            }

            // PagedList takes a zero-based index while the API's PageIndex is one-based. PageIndex
            // 1 becomes index 0, the first PageSize rows.
            var Models = new PagedList<RecordModel>(query.OrderByDescending(r => r.CreatedTime), PageIndex - 1, PageSize);

            // count is the number of rows on this page and totalRecords is the full match count.
            // totalPages rounds up: 25 records at PageSize 10 gives 25/10 = 2, and the remainder 5
            // > 0 makes it 3, while 20 records gives exactly 2.
            return new RESTfulResult()
            {
                count = Models.Count,
                data = new
                {
                    code = 0,
                    pageIndex = PageIndex,
                    pageSize = PageSize,
                    totalRecords = Models.TotalCount,
                    totalPages = Models.TotalCount % PageSize > 0 ? Models.TotalCount / PageSize + 1 : Models.TotalCount / PageSize,
                    Records = Models.Adapt<List<RecordPagedListOutput>>()
                },
                msg = Lang("Data get succeeded.")
            };
        }

        [HttpGet]
        public ActionResult Index()
        {
            // Feeds the form filter dropdown with active forms and each form's record count.
            // Enable is always true here because the query already keeps only active forms.
            ViewBag.FormSelects = _formRepository.GetQueryable(PortalId)
                .Where(x => x.Status == FormStatus.Active)
                .Select(x => new FormListItem()
                {
                    Id = x.Id,
                    Name = x.Name,
                    Enable = x.Status == FormStatus.Active,
                    Count = _recordRepository.GetCountByFormId(PortalId, x.Id)
                }).ToList();
            return View();
        }


        /// <summary>
        /// If the record is not found, the model keeps its defaults and the view is still rendered.
        /// </summary>
        [HttpGet]
        public ActionResult Details(int RecordId)
        {
            var FormDefaultModel = new RecordDetailsUIOutput();
            var RecordModel = _recordRepository.Get(PortalId, RecordId);

            // Record is the mapped display copy; RecordModel is the entity that is updated later
            // to set the read flag.
            var Record = FormDefaultModel.RecordItem = RecordModel.Adapt<RecordUIOutput>();

            if (Record != null && Record.Id > 0)
            {
                FormDefaultModel.FormId = Record.FormId;
                var FormConfigDicts = FormDefaultModel.Configs = _formConfigRepository.GetDictsByFormId(PortalId, Record.FormId);
                // Element definitions come from the "ElementList" config entry, which defaults to
                // an empty JSON array. Layout and control types are dropped, so only fields that
                // can hold a value remain.
                var Elements = FormDefaultModel.Elements = NorteNor.FormBuilder.Json.ToList<ElementItem>(
                    FormConfigDicts.GetValue<string>("ElementList", "[]"))
                    .Where(x => !new[] { "page", "row", "col", "group", "submit", "captcha" }.Contains(x.Type)).ToList();

                var SaveRecordDatas = _recordDataRepository.GetByRecordId(PortalId, RecordId);
                // Only elements flagged ShowInEmail that have a saved value with the same name are
                // shown, in the form's element order.
                FormDefaultModel.RecordDatas = Elements
                    .Where(x => x.ShowInEmail && SaveRecordDatas.Any(y => y.Name == x.Name))
                    .ToList()
                    .Adapt<List<RecordDataUIOutput>>();

                FormDefaultModel.RecordDatas.ForEach(delegate (RecordDataUIOutput x)
                {
                    // Values are matched by name; if several saved rows share a name, the first
                    // one wins.
                    x.Value = SaveRecordDatas.Where(y => y.Name == x.Name).FirstOrDefault()?.Value;
                });

                // The record is written back only when the read flag actually changes, so repeat
                // views cause no update.
                if (!RecordModel.IsRead)
                {
                    RecordModel.IsRead = true;
                    _recordRepository.Update(RecordModel);
                }
            }
            return View(FormDefaultModel);
        }

        [HttpPost]
        [MvcAuthorize(ControllerType = ControllerType.Api)]
        public RESTfulResult Delete(int Id)
        {
            DotNetNuke.Common.Requires.NotNull(Id);

            // An id with no record in this portal skips the delete and still returns success.
            var Model = _recordRepository.Get(PortalId, Id);
            if (Model != null && Model.Id > 0)
            {
                using (IDataContext context = DataContext.Instance())
                {
                    try
                    {
                        context.BeginTransaction();
                        _recordRepository.Delete(PortalId, Model);
                        context.Commit();
                    }
                    catch (Exception ex)
                    {
                        // On any exception the transaction is rolled back and the exception
                        // message is returned in the error result.
                        context.RollbackTransaction();
                        return Error(Lang("Operation error:") + ex.Message);
                    }
                }
            }
            return Success(Lang("Successfully deleted"), Id);
        }

        [HttpPost]
        [MvcAuthorize(ControllerType = ControllerType.Api)]
        public RESTfulResult Deletes(string Ids)
        {
            DotNetNuke.Common.Requires.NotNull(Ids);

            // If the string holds no parsable ids, success is returned without touching the
            // database.
            var iIds = Ids.SplitToInts();
            if (iIds == null || iIds.Length == 0)
            {
                return Success(Lang("Successfully deleted"), Ids);
            }

            // Only ids that exist in this portal are loaded, so unknown ids are silently skipped.
            var DeleteItems = _recordRepository.GetQueryable(PortalId)
                .Where(r => iIds.Contains(r.Id)).ToList();

            using (IDataContext context = DataContext.Instance())
            {
                try
                {
                    // All deletes share one transaction, so a failure on any record rolls back the
                    // whole batch.
                    context.BeginTransaction();
                    foreach (var item in DeleteItems)
                    {
                        _recordRepository.Delete(PortalId, item);
                    }
                    context.Commit();
                }
                catch (Exception ex)
                {
                    context.RollbackTransaction();
                    return Error(Lang("Operation error:") + ex.Message);
                }
            }
            return Success(Lang("Successfully deleted"), Ids);
        }

        [HttpGet]
        [MvcAuthorize(ControllerType = ControllerType.Api)]
        public ActionResult ExportData(int FormId, string DataType = "all", string Ids = "")
        {
            var ExportData = new List<Dictionary<string, object>>();

            var query = _recordRepository.GetQueryable(PortalId)
                .Where(x => x.FormId == FormId && x.Status == RecordStatus.Normal);

            if (DataType == "selected")
            {
                var iIds = Ids.SplitToInts();
                if (iIds != null && iIds.Length > 0)
                {
                    query = query.Where(r => iIds.Contains(r.Id));
                }
                else
                {
                    // An empty or unparsable selection filters on Id 0, which the other actions
                    // treat as no record. The result is an empty sheet rather than a fallback to
                    // every record.
                    query = query.Where(r => r.Id == 0);
                }
            }

            var Records = query.OrderByDescending(x => x.Id).ToList();

            if (Records != null && Records.Count > 0)
            {
                // The column set comes from the "Elements" config entry, minus html and layout or
                // control types. Each remaining element becomes a column headed by its Title.
                var ElementItems = NorteNor.FormBuilder.Json.ToList<ElementItem>(_formConfigRepository.GetDictsByFormId(PortalId, FormId)
                    .GetValue<string>("Elements", "[]")).ToList()
                    .Where(x => !new[] { "html", "page", "row", "col", "group", "submit" }.Contains(x.Type))
                    .ToList();

                foreach (var Record in Records)
                {
                    var RecordDatas = _recordDataRepository.GetByRecordId(PortalId, Record.Id);
                    // A record with no saved values, or a form with no exportable elements,
                    // produces no row at all.
                    if (RecordDatas != null && RecordDatas.Count > 0 && ElementItems.Count > 0)
                    {
                        var RowData = new Dictionary<string, object>();

                        foreach (var Element in ElementItems)
                        {
                            // A missing value becomes an empty string, so every row has every
                            // element column.
                            var Content = RecordDatas
                                .Where(x => x.Name == Element.Name)
                                .Select(x => x.Value)
                                .FirstOrDefault() ?? "";

                            // A file field stores a JSON list of DnnFileStorage entries. Each
                            // entry becomes an absolute LinkClick URL on the portal's primary
                            // alias, and the URLs are joined with ", ".
                            if (Element.Type == "file" && !Content.IsNullOrWhiteSpace())
                            {
                                var Urls = new List<string>();
                                var Files = NorteNor.FormBuilder.Json.ToObject<List<DnnFileStorage>>(Content);
                                foreach (var DnnFile in Files)
                                {
                                    Urls.Add(DotNetNuke.Common.Globals.AddHTTP($"{PortalSettings.PrimaryAlias.HTTPAlias}{DotNetNuke.Common.Globals.LinkClick($"fileid={DnnFile.FileId}", DotNetNuke.Common.Utilities.Null.NullInteger, DotNetNuke.Common.Utilities.Null.NullInteger)}"));
                                }
                                Content = Urls.Join(", ");
                                RowData.Set(Element.Title, Content);
                            }
                            else if (Element.Type == "signature" && !Content.IsNullOrWhiteSpace())
                            {
                                // A signature is either a .png path, mapped to a server file and
                                // read as bytes if the file exists, or a data URI whose png, jpeg
                                // or webp prefix is stripped before base64 decoding. Any other
                                // form leaves the cell null.
                                object imgBytes = null;
                                if (Content.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                                {
                                    var file = new FileInfo(Context.Server.MapPath(Content));
                                    if (file.Exists)
                                    {
                                        imgBytes = System.IO.File.ReadAllBytes(file.FullName);
                                    }
                                }
                                else if (Content.StartsWith("data:image/"))
                                {
                                    imgBytes = Convert.FromBase64String(Content.RemoveNormal("data:image/png;base64,", "data:image/jpeg;base64,", "data:image/webp;base64,"));
                                }
                                RowData.Set(Element.Title, imgBytes);
                            }
                            else
                            {
                                RowData.Set(Element.Title, Content);
                            }
                        }
                        // Request metadata columns are added after the element columns, taken from
                        // the record mapped to RecordDataExcelOutput.
                        var RowRecord = Record.Adapt<RecordDataExcelOutput>();
                        RowData.Set("Created Time", RowRecord.CreatedTime);
                        RowData.Set("Ip Address", RowRecord.IpAddress);
                        RowData.Set("User Agent", RowRecord.UserAgent);
                        RowData.Set("Form Url", RowRecord.FormUrl);
                        RowData.Set("Referring Url", RowRecord.ReferringUrl);
                        ExportData.Add(RowData);
                    }
                }
            }
            var sm = new MemoryStream();
            // MiniExcel writes the rows into the stream with a header row taken from the
            // dictionary keys.
            sm.SaveAs(
                ExportData,
                printHeader: true,
                sheetName: "Sheet1",
                excelType: ExcelType.XLSX,
                configuration: new OpenXmlConfiguration() { AutoFilter = false }
                );
            // Writing leaves the stream position at the end, so it is rewound or the download
            // would be empty. FileStreamResult disposes the stream after sending it.
            sm.Seek(0, SeekOrigin.Begin);
            // The file name holds the DataType and the user's local time, so repeated exports do
            // not clash.
            return new FileStreamResult(sm, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet")
            {
                FileDownloadName = $"export_data_{DataType}_{xUserTime.LocalTime().ToString("yyyy-MM-dd-HHmmss")}.xlsx"
            };
        }
        #endregion
    }
}
