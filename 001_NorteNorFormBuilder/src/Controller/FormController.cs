/*
 * Manages the forms of the current portal through JSON API actions for paged search, creation,
 * design save and load, copying, status changes, trash-then-delete, and JSON export and import,
 * plus a few page views. Data moves through injected repositories for forms, form configs,
 * records, record data and mail templates, with lookups scoped by the module's PortalId. After
 * each change to forms, the action rebuilds the "FormBuilder-Forms" portal setting from
 * GetSimpleFormsToJson, so that setting follows the current form list. Copy and ImportData both
 * pick a free name by case-insensitive lookup and pass configs through ConvertFormSettings to
 * rebind them from the source form's Id to the new one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using System.IO;
using System.Text;
using Mapster;

using DotNetNuke.Collections;
using DotNetNuke.Common;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Modules.Actions;
using DotNetNuke.Framework;
using DotNetNuke.UI.WebControls;
using DotNetNuke.Web.Mvc.Framework.ActionFilters;
using DotNetNuke.Entities.Tabs;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Host;
using System.Web.Hosting;
using DotNetNuke.Services.FileSystem;
using DotNetNuke.Security;

using NorteNor.FormBuilder.Models;
using NorteNor.Modules.LicenseMVC;

namespace NorteNor.FormBuilder.Controller
{
    [DnnHandleError]
    [MvcAuthorize]
    public class FormController : MvcControllerBase
    {
        /// <summary>
        /// Repositories are set once by the constructor and never reassigned afterwards.
        /// </summary>
        private readonly IMailTemplateRepository _mailTemplateRepository;
        private readonly IFormRepository _formRepository;
        private readonly IFormConfigRepository _formConfigRepository;
        private readonly IRecordRepository _recordRepository;
        private readonly IRecordDataRepository _recordDataRepository;

        /// <summary>
        /// The parameterless constructor resolves each repository from ServiceLocator and hands
        /// them to the constructor below, so the controller can be built with no arguments.
        /// </summary>
        public FormController() : this(ServiceLocator<IMailTemplateRepository, MailTemplateRepository>.Instance,
            ServiceLocator<IFormRepository, FormRepository>.Instance,
            ServiceLocator<IFormConfigRepository, FormConfigRepository>.Instance,
            ServiceLocator<IRecordRepository, RecordRepository>.Instance, 
            ServiceLocator<IRecordDataRepository, RecordDataRepository>.Instance)
        {

        }

        public FormController(IMailTemplateRepository mailTemplateRepository, IFormRepository formRepository,  IFormConfigRepository formConfigRepository, IRecordRepository recordRepository, IRecordDataRepository recordDataRepository)
        {
            // Each repository must be non-null; Requires.NotNull throws before any repository
            // field is assigned.
            ModuleActions = new ModuleActionCollection();
            Requires.NotNull(mailTemplateRepository);
            Requires.NotNull(formRepository);
            Requires.NotNull(formConfigRepository);
            Requires.NotNull(recordRepository);
            Requires.NotNull(recordDataRepository);
            _mailTemplateRepository = mailTemplateRepository;
            _formRepository = formRepository;
            _formConfigRepository = formConfigRepository;
            _recordRepository = recordRepository;
            _recordDataRepository = recordDataRepository;
        }

        [HttpGet]
        [MvcAuthorize(ControllerType = ControllerType.Api)]

        public RESTfulResult GetPagedList(string searchTerm = "", int Status = (int)FormStatus.Active, int PageIndex = 1, int PageSize = 10)
        {
            // Filters compose on the queryable, so the search, the status filter and the ordering
            // form one query that runs when PagedList reads it.
            IQueryable<FormModel> query = _formRepository.GetQueryable(PortalId);
            if (!searchTerm.IsNullOrEmpty())
            {
                query = query.Where(r => r.Name.Contains(searchTerm));
            }
            // A negative Status skips this filter and lists forms of every status; the default
            // lists only active ones.
            if (Status >= 0)
            {
                query = query.Where(r => r.Status == (FormStatus)Status);
            }

            query = query.OrderByDescending(r => r.CreatedTime);
            // PageIndex arrives 1-based from the caller while PagedList takes a 0-based index,
            // hence the minus one.
            var pagedList = new PagedList<FormModel>(query, PageIndex - 1, PageSize);

            // totalPages rounds up: with 25 matches and PageSize 10, 25 % 10 = 5 > 0, so 25 / 10 +
            // 1 = 3 pages; with 20 matches it is exactly 2. count is the number of items on this
            // page, totalRecords the number across all pages.
            return new RESTfulResult
            {
                count = pagedList.Count,
                data = new
                {
                    type = 0,
                    pageIndex = PageIndex,
                    pageSize = PageSize,
                    totalRecords = pagedList.TotalCount,
                    totalPages = pagedList.TotalCount % PageSize > 0 ? pagedList.TotalCount / PageSize + 1 : pagedList.TotalCount / PageSize,
                    data = pagedList.Adapt<List<FormPagedListOutput>>()
                },
                msg = Lang("Data get succeeded")
            };
        }

        [HttpPost]
        [MvcAuthorize(ControllerType = ControllerType.Api)]

        public RESTfulResult Add(AddFormItem input)
        {
            // The name is required and capped at 100 characters; both checks run before anything
            // is written.
            if (input.Name.IsNullOrWhiteSpace())
            {
                return Error(Lang("Name cannot be empty."));
            }
            if (input.Name.Length > 100)
            {
                return Error(Lang("The form name must be no longer than 100 characters."));
            }

            // Portal, owning user and UTC creation time come from the request context, never from
            // the input.
            FormModel formModel = input.Adapt<FormModel>();
            formModel.PortalId = PortalId;
            formModel.UserId = User.UserID;
            formModel.CreatedTime = xUserTime.UtcTime();

            try
            {
                // Save must fill formModel.Id, which the notification template below and the
                // rollback in the catch both rely on.
                _formRepository.Save(formModel);
                PortalController.UpdatePortalSetting(PortalId, "FormBuilder-Forms", _formRepository.GetSimpleFormsToJson(PortalId, TabId, ModuleId));

                // Each new form gets an enabled admin notification built from the Notice.Default
                // email template in the current language, addressed to the host email.
                EmailTemplate emailTemplate = new EmailTemplate("Notice.Default", this, Language);
                if (emailTemplate != null)
                {
                    var mt = new MailTemplateModel()
                    {
                        Name = Lang("Admin notification"),
                        MailSubject = emailTemplate.Title,
                        MailBody = emailTemplate.Body,
                        Status = true,
                        PortalId = formModel.PortalId,
                        FormId = formModel.Id,
                        CreatedTime = xUserTime.UtcTime(),
                        MailTo = Host.HostEmail
                    };
                    _mailTemplateRepository.Add(mt);
                }
            }
            catch (Exception ex)
            {
                // If the template step fails, the form already saved is removed again, so the error
                // leaves no form behind and a retry makes no duplicate.
                if (formModel.Id > 0)
                {
                    _formRepository.Delete(formModel);
                    PortalController.UpdatePortalSetting(PortalId, "FormBuilder-Forms", _formRepository.GetSimpleFormsToJson(PortalId, TabId, ModuleId));
                }
                return Error(Lang("Added Exception:") + ex.Message);
            }

            return Success(Lang("Added successfully!"), formModel);
        }

        [HttpPost]
        [MvcAuthorize(ControllerType = ControllerType.Api)]
        [ValidateInput(false)]
        public RESTfulResult DesignToSave(AddFormItem input, int FormId)
        {
            // Only the name is checked here, and ValidateInput(false) lets the form HTML in the
            // payload through ASP.NET request validation.
            if (input.Name.IsNullOrWhiteSpace())
            {
                return Error(Lang("Name cannot be empty."));
            }

            // The form is looked up within the current portal, so an Id belonging to another
            // portal is reported as not found.
            var form = _formRepository.Get(PortalId, FormId);
            if (form == null || form.Id <= 0)
            {
                return Error(Lang("Form not found."));
            }
            form.Name = input.Name;

            var configs = input.Configs;
            // The designed HTML is stored as one more config entry under the key FormHTML;
            // DesignToGet splits it back out.
            configs.Set("FormHTML", input.FormHTML);
            try
            {
                // The form row, then its configs, then the portal setting are written in that
                // order; an exception at any step returns its message and leaves earlier steps as
                // they were.
                form.UpdatedTime = xUserTime.UtcTime();
                _formRepository.Save(form);
                _formConfigRepository.SaveByFormId(configs, PortalId, form.Id);
                PortalController.UpdatePortalSetting(PortalId, "FormBuilder-Forms", _formRepository.GetSimpleFormsToJson(PortalId, TabId, ModuleId));
            }
            catch (Exception ex)
            {
                return Error(Lang("Save failed:") + ex.Message);
            }

            return Success(Lang("Form saved!"), new
            {
                form,
                configs,
                input.FormHTML
            });
        }

        [HttpGet]
        [MvcAuthorize(ControllerType = ControllerType.Api)]

        public RESTfulResult DesignToGet(int FormId)
        {
            if (FormId <= 0)
            {
                return Error(Lang("parameter is incorrect."));
            }

            var form = _formRepository.Get(PortalId, FormId);
            if (form == null || form.Id <= 0)
            {
                return Error(Lang("Form not found."));
            }

            // FormHTML is read out and removed from the dictionary so the client gets it as its
            // own field and the remaining entries as data; a missing key gives an empty string.
            var configs = _formConfigRepository.GetDictsByFormId(PortalId, FormId);
            var formhtml = configs.GetValue("FormHTML", "");

            if (configs.ContainsKey("FormHTML"))
            {
                configs.Remove("FormHTML");
            }

            List<TemplateTokenOutput> tokens = new List<TemplateTokenOutput>();
            try
            {
                // The token list is read from a JSON file under the module path on each call; any
                // failure to read or parse it fails the whole request instead of returning the
                // form without tokens.
                tokens = Context.Server.MapPath(ModulePath + "Resources/admin/data/template.token.json").GetFileInfo().ReadAllText().ToObject<List<TemplateTokenOutput>>();
            }
            catch (Exception)
            {
                return Error(Lang("template token error"));
            }

            return Success(Lang("Data get succeeded."), new
            {
                form,
                data = configs,
                formhtml,
                tokens
            });
        }

        [HttpPost]
        [MvcAuthorize(ControllerType = ControllerType.Api)]

        public RESTfulResult Delete(ChangeStatusInput input)
        {
            if (input.Id <= 0)
            {
                return Error(Lang("parameter is incorrect."));
            }

            var form = _formRepository.Get(PortalId, input.Id);
            if (form == null || form.Id <= 0)
            {
                return Error(Lang("Form not found."));
            }

            try
            {
                // Deletion is two-step: the first call on a form moves it to Trash, and only a
                // call on a form already in Trash removes it for good.
                if (form.Status == FormStatus.Trash)
                {
                    // A hard delete removes the form, its records and its configs. Mail templates
                    // are left in place.
                    _formRepository.Delete(form);
                    _recordRepository.DeleteByFormId(form.PortalId, form.Id);
                    _formConfigRepository.DeleteByFormId(PortalId, form.Id);
                    PortalController.UpdatePortalSetting(PortalId, "FormBuilder-Forms", _formRepository.GetSimpleFormsToJson(PortalId, TabId, ModuleId));

                    return Success(Lang("Delete form succeeded."), form);
                }
                else
                {
                    // Moving to Trash stamps UpdatedTime; ChangeStatus can later set the form back
                    // to active or inactive.
                    form.Status = FormStatus.Trash;
                    form.UpdatedTime = xUserTime.UtcTime();
                    _formRepository.Update(form);
                    PortalController.UpdatePortalSetting(PortalId, "FormBuilder-Forms", _formRepository.GetSimpleFormsToJson(PortalId, TabId, ModuleId));

                    return Success(Lang("Move form succeeded."), form);
                }
            }
            catch (Exception ex)
            {
                return Error(Lang("Operation error:") + ex.Message);
            }
        }

        [HttpPost]
        [MvcAuthorize(ControllerType = ControllerType.Api)]

        public RESTfulResult Copy(int FormId)
        {
            if (FormId <= 0)
            {
                return Error(Lang("parameter is incorrect."));
            }

            var form = _formRepository.Get(PortalId, FormId);
            if (form == null || form.Id <= 0)
            {
                return Error(Lang("Form not found."));
            }

            try
            {
                // old_form is a snapshot taken before form is reused as the new record, so its Id
                // still points at the source when loading configs and mail templates.
                FormModel old_form = form.Adapt<FormModel>();

                // Suffixes are tried from Copy 1 upward, compared case-insensitively within the
                // portal: copying Contact while Contact Copy 1 exists gives Contact Copy 2. Each
                // try is one query.
                int i = 1;
                string FormName = form.Name + string.Format(" Copy {0}", i);
                while (_formRepository.GetQueryable(PortalId).Any(x => x.Name.ToLower() == FormName.ToLower()))
                {
                    i++;
                    FormName = form.Name + string.Format(" Copy {0}", i);
                }

                form.Name = FormName;
                // Id is cleared before Add, and the check after it expects Add to have set a
                // positive Id for the copy.
                form.Id = 0;
                form.CreatedTime = xUserTime.UtcTime();
                form.UpdatedTime = null;
                _formRepository.Add(form);

                if (form != null && form.Id > 0)
                {
                    var old_configs = _formConfigRepository.GetDictsByFormId(old_form.PortalId, old_form.Id);
                    // Config values that name the source form, such as text_7 for source Id 7, are
                    // rewritten to the copy's Id, such as text_12, before being saved under the
                    // copy.
                    var newconfigs = ConvertFormSettings(form.Id, old_form.Id, old_configs);
                    _formConfigRepository.SaveByFormId(newconfigs, PortalId, form.Id);
                    var mailtemplates = _mailTemplateRepository.GetMailTemplatesByFormId(old_form.PortalId, old_form.Id);
                    foreach (var x in mailtemplates)
                    {
                        // Each source template is added again with Id reset to 0, FormId set to
                        // the copy and a fresh creation time; records are not copied.
                        x.Id = 0;
                        x.FormId = form.Id;
                        x.CreatedTime = xUserTime.UtcTime();
                        _mailTemplateRepository.Add(x);
                    }

                    PortalController.UpdatePortalSetting(PortalId, "FormBuilder-Forms", _formRepository.GetSimpleFormsToJson(PortalId, TabId, ModuleId));

                    return Success("Form \"" + FormName + "\" copied successfully.", form);
                }
                else
                {
                    return Error(Lang("Copy failed."));
                }

            }
            catch (Exception ex)
            {
                return Error(Lang("Operation error:") + ex.Message);
            }
        }

        [HttpPost]
        [MvcAuthorize(ControllerType = ControllerType.Api)]

        public RESTfulResult ChangeStatus(ChangeStatusInput input)
        {
            if (input.Id <= 0)
            {
                return Error(Lang("parameter is incorrect."));
            }

            var form = _formRepository.Get(PortalId, input.Id);
            if (form == null || form.Id <= 0)
            {
                return Error(Lang("Form not found."));
            }

            try
            {
                // The boolean maps only to Active or Inactive, so this also brings a form back out
                // of Trash; UpdatedTime is left unchanged.
                form.Status = input.Status ? FormStatus.Active : FormStatus.Inactive;

                _formRepository.Update(form);
                PortalController.UpdatePortalSetting(PortalId, "FormBuilder-Forms", _formRepository.GetSimpleFormsToJson(PortalId, TabId, ModuleId));
                return Success(Lang("Status has been changed"), form);
            }
            catch (Exception ex)
            {
                return Error(Lang("Operation error:") + ex.Message);
            }
        }

        [HttpGet]
        [MvcAuthorize(ControllerType = ControllerType.Api)]

        public RESTfulResult GetPortalTabs(int excludeTabId = -1, bool includeNoneSpecified = true, bool includeHidden = true)
        {
            // Tabs are reduced to id, indented name, localized name and full URL; the three
            // parameters go straight to TabController.GetPortalTabs.
            return Success("", TabController.GetPortalTabs(PortalId, excludeTabId, includeNoneSpecified, includeHidden).Select(x =>
            {
                return new
                {
                    id = x.TabID,
                    name = x.IndentedTabName,
                    localizedName = x.LocalizedTabName,
                    url = x.FullUrl
                };
            }).ToList());
        }

        [HttpGet]
        [MvcAuthorize(ControllerType = ControllerType.Api)]

        public ActionResult ExportData(int Status = (int)FormStatus.Active, string DataType = "all", string Ids = "")
        {
            IQueryable<FormModel> query = _formRepository.GetQueryable(PortalId);
            // With DataType "selected", only the comma-separated Ids are exported, matched as
            // strings against each form's Id; any other DataType exports every form that passes
            // the status filter.
            if (DataType == "selected")
            {
                var ids = Ids.SplitBySignWithoutEmpty(",");
                if (ids != null && ids.Length > 0)
                {
                    query = query.Where(r => ids.Contains(r.Id.ToString()));
                }
                else
                {
                    // An empty selection filters on Id 0, which the other actions treat as no
                    // form, so nothing is exported instead of everything.
                    query = query.Where(r => r.Id == 0);
                }

            }
            if (Status >= 0)
            {
                query = query.Where(r => r.Status == (FormStatus)Status);
            }

            // The list is materialized before mapping to FormExportImportData, the same shape
            // ImportData reads back.
            var data = query.ToList().Adapt<List<FormExportImportData>>();

            var jsonlist = data.ToJson();

            // The file name carries the DataType and the local time down to the second.
            return File(Encoding.UTF8.GetBytes(jsonlist), "application/json", "export_data_" + DataType + "_" + xUserTime.LocalTime().ToString("yyyy-MM-dd-HHmmss") + ".json");
        }

        [HttpPost]
        [MvcAuthorize(ControllerType = ControllerType.Api)]

        public RESTfulResult ImportData()
        {
            // Only the first uploaded file is read, and only when its name ends in .json in any
            // letter case; each rejected case returns an error before anything is written.
            var upload = Request.Files;
            if (upload != null && upload.Count > 0)
            {
                var file = upload[0];
                if (file.FileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                {
                    // The stream is rewound first so ReadToEnd sees the whole file even if
                    // something has already read from it.
                    file.InputStream.Seek(0, SeekOrigin.Begin);
                    using (StreamReader sr = new StreamReader(file.InputStream))
                    {
                        var jsonString = sr.ReadToEnd();
                        sr.Close();

                        if (!jsonString.IsNullOrWhiteSpace())
                        {
                            List<FormExportImportData> data = jsonString.ToObject<List<FormExportImportData>>();

                            if (data != null && data.Count > 0)
                            {
                                int count = 0;
                                foreach (var x in data)
                                {
                                    // Unlike Copy, the plain name is tried first: importing Survey
                                    // gives Survey if it is free, else Survey Copy 1, then Survey
                                    // Copy 2, each checked case-insensitively within the current
                                    // portal.
                                    int i = 1;
                                    string FormName = x.Name;
                                    while (_formRepository.GetQueryable(PortalId).Any(r => r.Name.ToLower() == FormName.ToLower()))
                                    {
                                        FormName = x.Name + string.Format(" Copy {0}", i);
                                        i++;
                                    }

                                    // Only name and status come from the file; the portal is the
                                    // current one and the creation time is fresh.
                                    FormModel new_form = new FormModel()
                                    {
                                        PortalId = PortalId,
                                        CreatedTime = xUserTime.UtcTime(),
                                        Status = x.Status,
                                        Name = FormName
                                    };
                                    _formRepository.Add(new_form);

                                    if (new_form != null && new_form.Id > 0)
                                    {
                                        // x.Id is the Id the form had where it was exported, so
                                        // config values naming it are rebound to the new form's
                                        // Id.
                                        var newconfigs = ConvertFormSettings(new_form.Id, x.Id, x.FormConfigs);
                                        _formConfigRepository.SaveByFormId(newconfigs, PortalId, new_form.Id);

                                        // count includes only forms whose Add yielded a positive
                                        // Id; an entry that fails this check is skipped along with
                                        // its configs and templates.
                                        count++;
                                        
                                        // Templates are rebound to the new form and portal, with
                                        // both timestamps set to the form's creation time.
                                        foreach (var y in x.MailTemplates)
                                        {
                                            y.Id = 0;
                                            y.FormId = new_form.Id;
                                            y.PortalId = new_form.PortalId;
                                            y.UpdatedTime = y.CreatedTime = new_form.CreatedTime;
                                            _mailTemplateRepository.Add(y);
                                        }                                  
                                    }
                                }

                                // The portal setting is rebuilt once after the whole batch rather
                                // than once per form.
                                PortalController.UpdatePortalSetting(PortalId, "FormBuilder-Forms", _formRepository.GetSimpleFormsToJson(PortalId, TabId, ModuleId));

                                return Success(string.Format(Lang("Successfully imported {0} form data."), count), count);
                            }
                            else
                            {
                                return Error(Lang("The data to be imported is empty."));
                            }
                        }
                        else
                        {
                            return Error(Lang("The uploaded file content is empty."));
                        }
                    }
                }
                else
                {
                    return Error(Lang("Uploading files is not allowed."));
                }
            }
            else
            {
                return Error(Lang("File upload failed!"));
            }
        }

        // GET: /Index/
        [HttpGet]
        public ActionResult Index()
        {
            // These page actions only return their views, with no model.
            return View();
        }

        public ActionResult Add()
        {
            return View();
        }

        [HttpGet]
        public ActionResult Design()
        {
            return View();
        }

        [HttpGet]
        public ActionResult Container()
        {
            return View();
        }

        /// <summary>
        /// Builds a new dictionary with the same keys, where each value has every prefix plus
        /// OldFormId replaced, ignoring case, by the same prefix plus NewFormId: with OldFormId 7
        /// and NewFormId 12, FormBuilder-7 becomes FormBuilder-12 and radio_7 becomes radio_12.
        /// Entries whose value is null, empty or whitespace are left out of the result.
        /// </summary>
        public Dictionary<string, string> ConvertFormSettings(int NewFormId, int OldFormId, Dictionary<string, string> OldFormSettings)
        {
            var newSettings = new Dictionary<string, string>();
            string[] prefixes = new string[] { "FormBuilder-", "text_", "textarea_", "email_", "select_", "selectmenu_", "checkbox_", "radio_", "multiselect_", "file_", "date_", "time_", "name_", "number_", "password_", "html_", "hidden_", "captcha_", "submit_", "group_", "row_", "signature_", "page_" };
            // newKeys and oldKeys line up by index with prefixes, and the replacement loop depends
            // on that pairing.
            var newKeys = prefixes.Select(x => string.Format("{0}{1}", x, NewFormId)).ToList();
            var oldKeys = prefixes.Select(x => string.Format("{0}{1}", x, OldFormId)).ToList();

            foreach (var setting in OldFormSettings)
            {
                string value = setting.Value;
                if (!value.IsNullOrWhiteSpace())
                {
                    for (int i = 0; i < oldKeys.Count; i++)
                    {
                        value = StringExtensions.ReplaceIgnoreCase(value, oldKeys[i], newKeys[i]);
                    }
                    newSettings.Set(setting.Key, value);
                }
            }

            return newSettings;
        }

    }
}
