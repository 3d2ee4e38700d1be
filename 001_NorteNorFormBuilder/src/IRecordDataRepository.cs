/*
 * Declares storage for the RecordDataModel entries that belong to a record, keyed by portal and
 * record id. It provides per-record get, delete, save from name-value strings, and text search.
 */
using DotNetNuke.Collections;
using System.Linq;
using System.Web;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Data.SqlClient;
using DotNetNuke.Data;
using DotNetNuke.ComponentModel;

namespace NorteNor.FormBuilder
{
    public interface IRecordDataRepository : IBaseRepository<RecordDataModel>
    {
        IQueryable<RecordDataModel> GetQueryable(int PortalId);
        void Delete(int PortalId, int Id);
        RecordDataModel Get(int PortalId, int Id);
        IPagedList<RecordDataModel> GetPagedList(string searchTerm, int PortalId, int pageIndex, int pageSize);
        RecordDataModel Save(RecordDataModel Item);
        void DeleteByRecordId(int PortalId, int RecordId);

        /// <summary>
        /// Unlike the other members, this one takes a ready list of items and no PortalId.
        /// </summary>
        void Deletes(List<RecordDataModel> RecordDatas);
        List<RecordDataModel> GetByRecordId(int PortalId, int RecordId);
        List<RecordDataModel> SaveByRecordId(Dictionary<string, string> Records, int PortalId, int RecordId);
        bool SearchLikeAny(int PortalId, int RecordId, string SearchText);
    }
}
