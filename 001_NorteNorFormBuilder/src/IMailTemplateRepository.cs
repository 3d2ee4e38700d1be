/*
 * Declares storage for MailTemplateModel items keyed by portal. It offers lookup by id or by name,
 * paged listing, deletes by id or by item, and a listing of the templates tied to a form.
 */
using DotNetNuke.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Data.SqlClient;
using DotNetNuke.Data;
using DotNetNuke.ComponentModel;
namespace NorteNor.FormBuilder
{
    public interface IMailTemplateRepository : IBaseRepository<MailTemplateModel>
    {
        IQueryable<MailTemplateModel> GetQueryable(int PortalId);
        /// <summary>
        /// Get MailTemplateModel By Name
        /// </summary>
        MailTemplateModel GetTemplate(int PortalId, string Name);
        void Delete(int PortalId, int Id);
        void Delete(int PortalId, MailTemplateModel Item);
        MailTemplateModel Get(int PortalId, int Id);
        IPagedList<MailTemplateModel> GetPagedList(string searchTerm, int PortalId, int pageIndex, int pageSize);
        MailTemplateModel Save(MailTemplateModel Item);
        string GetNameById(int PortalId, int Id);

        /// <summary>
        /// Status may be omitted, in which case it is passed as null.
        /// </summary>
        List<MailTemplateModel> GetMailTemplatesByFormId(int PortalId, int FormId, bool? Status = null);
    }
}
