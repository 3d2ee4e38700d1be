/*
 * Declares storage for FormModel items keyed by portal: queryable, single, paged and delete
 * access. It adds a name lookup by id, a JSON string of forms for a tab and module, and a text
 * search within one form.
 */
using DotNetNuke.Collections;
using System.Linq;
using System.Web;
using System.Data.SqlClient;
using DotNetNuke.Data;
using DotNetNuke.ComponentModel;
namespace NorteNor.FormBuilder
{
    public interface IFormRepository : IBaseRepository<FormModel>
    {
        IQueryable<FormModel> GetQueryable(int PortalId);
        void Delete(int PortalId, int Id);
        void Delete(int PortalId, FormModel FormItem);
        FormModel Get(int PortalId, int Id);
        IPagedList<FormModel> GetPagedList(string searchTerm, int PortalId, int pageIndex, int pageSize);
        FormModel Save(FormModel Item);
        string GetNameById(int PortalId, int Id);
        string GetSimpleFormsToJson(int PortalId, int TabId, int ModuleId);
        bool SearchLikeAny(int PortalId, int FormId, string SearchText);
    }
}
