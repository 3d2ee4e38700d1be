/*
 * Declares storage for per-form configuration entries as FormConfigModel items, with every call
 * scoped by PortalId. Besides single-item and paged access, it works per form: it lists, deletes
 * and saves a form's entries. It also returns them as string pairs, as an object dictionary, or as
 * one typed value.
 */
using DotNetNuke.Collections;
using System.Linq;
using System.Web;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Web.UI;
using DotNetNuke.Common.Utilities;
using DotNetNuke.ComponentModel.DataAnnotations;
using DotNetNuke.Data;
using DotNetNuke.Entities.Content.Workflow;
using DotNetNuke.Entities.Content.Workflow.Entities;
namespace NorteNor.FormBuilder
{
    public interface IFormConfigRepository : IBaseRepository<FormConfigModel>
    {
        IQueryable<FormConfigModel> GetQueryable(int PortalId);
        void Delete(int PortalId, int Id);
        FormConfigModel Get(int PortalId, int Id);
        IPagedList<FormConfigModel> GetPagedList(string searchTerm, int PortalId, int pageIndex, int pageSize);
        FormConfigModel Save(FormConfigModel Item);
        void DeleteByFormId(int PortalId, int FormId);
        List<FormConfigModel> GetByFormId(int PortalId, int FormId);
        Dictionary<string, string> GetDictsByFormId(int PortalId, int FormId);
        Dictionary<string, object> GetSettingByFormId(int PortalId, int FormId);
        /// <summary>
        /// DefaultValue is the value returned when the setting is not found.
        /// </summary>
        T GetValueByFormId<T>(int PortalId, int FormId, string SettingName, T DefaultValue);
        /// <summary>
        /// Takes the form's configuration as name-value strings and returns the resulting models.
        /// </summary>
        List<FormConfigModel> SaveByFormId(Dictionary<string, string> Config, int PortalId, int FormId);
        
    }
}
