/*
 * Manages a portal's mail templates for a form builder module. It provides two pages and API
 * actions that list, fetch, save, delete and change the status of templates. Each lookup goes
 * through the mail template repository and is scoped to the current PortalId. The parameterless
 * constructor resolves default repositories and passes them to the injecting constructor, which
 * stores them for the actions. Every action answers with a RESTfulResult whose message is
 * localized through Lang.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using DotNetNuke.Collections;
using DotNetNuke.Common;
using DotNetNuke.Framework;
using DotNetNuke.Web.Mvc.Framework.ActionFilters;
using Mapster;
using NorteNor.FormBuilder.Models;

namespace NorteNor.FormBuilder.Controller
{
    [DnnHandleError]
    [MvcAuthorize]
    public class FormMailController : MvcControllerBase
    {
        private readonly IMailTemplateRepository _mailTemplateRepository;
        private readonly IFormRepository _formRepository;
        private readonly IFormConfigRepository _formConfigRepository;
        private readonly IRecordRepository _recordRepository;
        private readonly IRecordDataRepository _recordDataRepository;
        /// <summary>
        /// Resolves the default repository implementations through ServiceLocator and chains to the
        /// injecting constructor, so the same null checks apply to both paths.
        /// </summary>
        public FormMailController() : this(
            ServiceLocator<IMailTemplateRepository, MailTemplateRepository>.Instance,
            ServiceLocator<IFormRepository, FormRepository>.Instance,
            ServiceLocator<IFormConfigRepository, FormConfigRepository>.Instance,
            ServiceLocator<IRecordRepository, RecordRepository>.Instance,
            ServiceLocator<IRecordDataRepository, RecordDataRepository>.Instance)
        {

        }
        /// <summary>
        /// 依赖性注入
        /// </summary>
        /// <param name="mailTemplateRepository"></param>
        /// <param name="formRepository"></param>
        /// <param name="formConfigRepository"></param>
        /// <param name="recordRepository"></param>
        /// <param name="recordDataRepository"></param>
        public FormMailController(
            IMailTemplateRepository mailTemplateRepository,
            IFormRepository formRepository,
            IFormConfigRepository formConfigRepository,
            IRecordRepository recordRepository,
            IRecordDataRepository recordDataRepository)
        {
            // Starts with an empty module action collection; this controller adds no actions to
            // it.
            ModuleActions = new DotNetNuke.Entities.Modules.Actions.ModuleActionCollection();

            // Requires.NotNull throws when a dependency is null, so construction fails before any
            // field is assigned.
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

        /// <summary>
        /// 分页列表
        /// </summary>
        /// <param name="FormId"></param>
        /// <param name="searchTerm"></param>
        /// <param name="Status"></param>
        /// <param name="PageIndex"></param>
        /// <param name="PageSize"></param>
        /// <returns></returns>
        [HttpGet]
        [MvcAuthorize(ControllerType = ControllerType.Api)]
        public RESTfulResult GetPagedList(int FormId, string searchTerm = "", int Status = -1, int PageIndex = 1, int PageSize = 10)
        {
            // Scopes the query to the current portal and the given form; the optional filters
            // below are added to it before paging.
            var list = _mailTemplateRepository.GetQueryable(PortalId).Where(x => x.FormId == FormId);

            // An empty or null search term skips name filtering; otherwise any template whose name
            // contains the term matches.
            if (!searchTerm.IsNullOrEmpty())
            {
                list = list.Where(r => r.Name.Contains(searchTerm));
            }
            // A negative Status, such as the default -1, applies no status filter. A value of 1
            // selects enabled templates, and any other non-negative value, such as 0 or 2, selects
            // disabled ones.
            if (Status >= 0)
            {
                bool status = Status == 1 ? true : false;
                list = list.Where(r => r.Status == status);
            }

            // PagedList takes a zero-based page index, so the one-based PageIndex is decremented
            // (PageIndex 1 becomes index 0). Newest templates come first.
            var pagelist = new PagedList<MailTemplateModel>(list.OrderByDescending(r => r.CreatedTime), PageIndex - 1, PageSize);
            // count is the number of rows on this page, while total covers all matches. pageCount
            // rounds up: total 25 with PageSize 10 gives 25 % 10 = 5 > 0, so 2 + 1 = 3 pages, and
            // total 20 gives 2. ValidateInput(false) on the save action below lets MailBody carry
            // HTML markup past ASP.NET request validation.
            return new RESTfulResult
            {
                count = pagelist.Count,
                data = new
                {
                    page = 0,
                    current = PageIndex,
                    pageSize = PageSize,
                    total = pagelist.TotalCount,
                    pageCount = pagelist.TotalCount % PageSize > 0 ? pagelist.TotalCount / PageSize + 1 : pagelist.TotalCount / PageSize,
                    list = pagelist.Adapt<List<FormMailPagedListOutput>>()
                },
                msg = Lang("Data get succeeded")
            };
        }

        /// <summary>
        /// 保存邮件模板
        /// </summary>
        /// <param name="FormData"></param>
        /// <param name="FormId"></param>
        /// <returns></returns>
        [HttpPost]
        [MvcAuthorize(ControllerType = ControllerType.Api)]
        [ValidateInput(false)]
        public RESTfulResult SaveMailTemplate(MailTemplateModel FormData, int FormId)
        {
            // A missing template, or one without a positive Id, is replaced by a fresh model,
            // which the Id check further down then inserts rather than updates.
            var db = _mailTemplateRepository.Get(PortalId, FormData.Id);
            if (db == null || db.Id <= 0)
            {
                db = new MailTemplateModel();
            }
            // A blank MailTo rejects the request before anything is written.
            if (FormData.MailTo.IsNullOrWhiteSpace())
            {
                return Error(Lang("Mail To cannot be empty"));
            }
            // Copies only the editable fields from the posted data. On update, PortalId, FormId
            // and CreatedTime keep their stored values.
            db.Name = FormData.Name;
            db.MailSubject = FormData.MailSubject;
            db.MailBody = FormData.MailBody;
            db.MailTo = FormData.MailTo;
            db.MailCC = FormData.MailCC;
            db.MailBCC = FormData.MailBCC;
            db.MailToAlias = FormData.MailToAlias;
            db.MailCCAlias = FormData.MailCCAlias;
            db.MailBCCAlias = FormData.MailBCCAlias;
            db.MailReplyTo = FormData.MailReplyTo;
            db.MailReplyToAlias = FormData.MailReplyToAlias;
            db.RecipientRules = FormData.RecipientRules;
            db.EnableRecipients = FormData.EnableRecipients;
            db.EnableAttachments = FormData.EnableAttachments;
            db.Status = FormData.Status;

            // A new template takes its portal from the request context and its form from the
            // FormId argument, not from FormData. An existing one only gets a new UpdatedTime.
            if (db.Id <= 0)
            {
                db.Name = FormData.Name;
                db.PortalId = PortalId;
                db.FormId = FormId;
                db.CreatedTime = xUserTime.UtcTime();
                _mailTemplateRepository.Add(db);
            }
            else
            {
                db.UpdatedTime = xUserTime.UtcTime();
                _mailTemplateRepository.Update(db);
            }

            // Returns the stored entity as data, whether it was inserted or updated.
            return new RESTfulResult
            {
                data = db,
                msg = Lang("Mail template saved successfully!")
            };
        }
        /// <summary>
        /// 获取一个邮件模板
        /// </summary>
        /// <param name="TemplateId"></param>
        /// <returns></returns>
        [HttpGet]
        [MvcAuthorize(ControllerType = ControllerType.Api)]
        public RESTfulResult GetMailTemplate(int TemplateId, int FormId)
        {
            // When no template matches, as with TemplateId 0 for a new one, the action returns an
            // unsaved model. That model is prefilled with the subject and body of the
            // "Notice.Default" email template in the current Language, so the editor opens with
            // default text.
            var db = _mailTemplateRepository.Get(PortalId, TemplateId);
            if (db == null || db.Id <= 0)
            {
                var defaultTemplate = new EmailTemplate("Notice.Default", this, Language);
                db = new MailTemplateModel();
                db.MailSubject = defaultTemplate.Title;
                db.MailBody = defaultTemplate.Body;
            }

            return new RESTfulResult
            {
                data = db,
                msg = Lang("Mail template find successfully!")
            };
        }

        #region 表单列表
        [HttpPost]
        [MvcAuthorize(ControllerType = ControllerType.Api)]
        public RESTfulResult Delete(ChangeStatusInput input)
        {
            // Ids of zero or less are rejected without a repository call.
            if (input.Id <= 0)
            {
                return Error(Lang("Invalid form request parameters"));
            }

            // The lookup is scoped to PortalId, so a template belonging to another portal reports
            // as not existing.
            var db = _mailTemplateRepository.Get(PortalId, input.Id);
            if (db == null || db.Id <= 0)
            {
                return Error(Lang("The current form does not exist"));
            }
            // Repository failures are caught and returned as an error carrying the exception
            // message instead of propagating.
            try
            {
                _mailTemplateRepository.Delete(db);
                return Success(Lang("Form deleted successfully"), db);
            }
            catch (Exception ex)
            {
                return Error(Lang("Error deleting form:") + ex.Message);
            }
        }
        [HttpPost]
        [MvcAuthorize(ControllerType = ControllerType.Api)]
        public RESTfulResult ChangeStatus(ChangeStatusInput input)
        {
            // Follows the same validation and portal-scoped lookup as Delete.
            if (input.Id <= 0)
            {
                return Error(Lang("Invalid form request parameters"));
            }

            var db = _mailTemplateRepository.Get(PortalId, input.Id);
            if (db == null || db.Id <= 0)
            {
                return Error(Lang("The current form does not exist"));
            }
            try
            {
                // Overwrites only Status; UpdatedTime is left as it was.
                db.Status = input.Status;
                _mailTemplateRepository.Update(db);
                return Success(Lang("Status updated successfully"), db);
            }
            catch (Exception ex)
            {
                return Error(Lang("Error updating status:") + ex.Message);
            }
        }
        #endregion

        /// <summary>
        /// 默认页面
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public ActionResult Index()
        {
            return View();
        }
        public ActionResult Edit()
        {
            return View();
        }
    }
}
