/*
 * Declares storage for RecordModel items keyed by portal, with paged access and deletes by id, by
 * item or by form.
 */
using Microsoft.SqlServer.Server;
using DotNetNuke.Collections;
using System.Linq;
using System.Web;
using System.Data.SqlClient;
using DotNetNuke.Data;
using DotNetNuke.ComponentModel;

namespace NorteNor.FormBuilder
{
    public interface IRecordRepository : IBaseRepository<RecordModel>
    {
        IQueryable<RecordModel> GetQueryable(int PortalId);
        void Delete(int PortalId, int Id);
        void Delete(int PortalId, RecordModel RecordItem);
        RecordModel Get(int PortalId, int Id);
        IPagedList<RecordModel> GetPagedList(string searchTerm, int PortalId, int pageIndex, int pageSize);
        RecordModel Save(RecordModel Item);
        /// <summary>
        /// Both this count and the unread count are taken per form within one portal.
        /// </summary>
        int GetCountByFormId(int PortalId, int FormId);
        int GetUnreadByFormId(int PortalId, int FormId);
        void DeleteByFormId(int PortalId, int FormId);
    }
}
