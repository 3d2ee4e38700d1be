/*
 * Gives each data model of the module a repository over the DNN DAL2 data layer: forms, their
 * settings rows, submitted records, each record's field rows and mail templates. RepositoryBase
 * holds the shared reads and writes, and each of its methods opens a new data context, so separate
 * calls share no transaction. The concrete classes add lookups by form or record id, and
 * ServiceLocator gives each one a shared Instance. Deleting a record also deletes its field rows
 * through RecordDataRepository.Instance. The SaveBy methods replace a parent's rows by deleting
 * them first and then adding one row per dictionary entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DotNetNuke.Collections;
using DotNetNuke.Data;
using DotNetNuke.Framework;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NorteNor.FormBuilder
{
    /// <summary>
    /// DAL2 access shared by the module's repositories. Every model is scoped by PortalId, and a
    /// lookup by portal plus id does not reach rows of another portal.
    /// </summary>
    public abstract class RepositoryBase<TEntity, TContract, TSelf> : ServiceLocator<TContract, TSelf>, IBaseRepository<TEntity>
        where TEntity : PrivateModelModule<int>
        where TSelf : RepositoryBase<TEntity, TContract, TSelf>, TContract, new()
    {
        /// <summary>
        /// The text GetPagedList searches in.
        /// </summary>
        protected abstract string SearchField(TEntity item);

        /// <summary>
        /// Takes no scope argument, so it returns the rows of every portal.
        /// </summary>
        public IEnumerable<TEntity> Get()
        {
            using (IDataContext ctx = DataContext.Instance())
            {
                // ToList runs the query before the using block disposes the context, as in the
                // reads below; a lazy sequence would be read only after the context was gone.
                return ctx.GetRepository<TEntity>().Get().ToList();
            }
        }

        /// <summary>
        /// Reads the rows for the given scope value under the scope DAL2 takes from the entity
        /// type. GetQueryable and GetSimpleFormsToJson reach this overload by passing a single int
        /// PortalId.
        /// </summary>
        public IEnumerable<TEntity> Get<TScope>(TScope scope)
        {
            using (IDataContext ctx = DataContext.Instance())
            {
                return ctx.GetRepository<TEntity>().Get(scope).ToList();
            }
        }

        public IEnumerable<TEntity> Find(string sqlCondition, params object[] args)
        {
            using (IDataContext ctx = DataContext.Instance())
            {
                return ctx.GetRepository<TEntity>().Find(sqlCondition, args).ToList();
            }
        }

        public void Add(TEntity entity)
        {
            using (IDataContext ctx = DataContext.Instance())
            {
                ctx.GetRepository<TEntity>().Insert(entity);
            }
        }

        public void Update(TEntity entity)
        {
            using (IDataContext ctx = DataContext.Instance())
            {
                ctx.GetRepository<TEntity>().Update(entity);
            }
        }

        public virtual void Delete(TEntity entity)
        {
            using (IDataContext ctx = DataContext.Instance())
            {
                ctx.GetRepository<TEntity>().Delete(entity);
            }
        }

        /// <summary>
        /// Loads the portal's rows into a list and wraps that list, so later Where and OrderBy
        /// clauses run in memory; this is what lets GetPagedList call SearchField inside its
        /// filter.
        /// </summary>
        public IQueryable<TEntity> GetQueryable(int PortalId)
        {
            return Get(PortalId).AsQueryable();
        }

        public TEntity Get(int PortalId, int Id)
        {
            // Filtering on PortalId as well as Id makes an id from another portal give null, just
            // like a missing id.
            return Find("WHERE PortalId = @0 AND Id = @1", PortalId, Id).FirstOrDefault();
        }

        /// <summary>
        /// A missing id, or one that belongs to another portal, deletes nothing.
        /// </summary>
        public void Delete(int PortalId, int Id)
        {
            var item = Get(PortalId, Id);
            if (item != null)
            {
                // Goes through the virtual Delete, so RecordRepository's override also removes the
                // record's field rows here.
                Delete(item);
            }
        }

        public void Delete(int PortalId, TEntity Item)
        {
            // Only Item.Id is used, and the row is read again under PortalId, so the PortalId
            // stored on Item is not checked.
            Delete(PortalId, Item.Id);
        }

        /// <summary>
        /// Inserts an item without a positive Id, otherwise updates it.
        /// </summary>
        public TEntity Save(TEntity Item)
        {
            // Example: Id 12 updates row 12, while Id 0 or -1 inserts a new row.
            if (Item.Id > 0)
            {
                Update(Item);
            }
            else
            {
                Add(Item);
            }
            return Item;
        }

        /// <summary>
        /// pageIndex is zero-based, as PagedList takes it; newest rows first.
        /// </summary>
        public IPagedList<TEntity> GetPagedList(string searchTerm, int PortalId, int pageIndex, int pageSize)
        {
            var query = GetQueryable(PortalId);
            if (!string.IsNullOrEmpty(searchTerm))
            {
                // A null field counts as empty text and case is ignored; for example, the term
                // "con" keeps a form named "Contact us". An empty term skips the filter.
                query = query.Where(x => (SearchField(x) ?? "").IndexOf(searchTerm, StringComparison.OrdinalIgnoreCase) >= 0);
            }
            // PagedList counts the whole filtered query and keeps pageSize rows after skipping
            // pageIndex * pageSize; for example, index 2 with size 10 gives rows 21 to 30 of the
            // ordering.
            return new PagedList<TEntity>(query.OrderByDescending(x => x.Id), pageIndex, pageSize);
        }
    }

    public class FormRepository : RepositoryBase<FormModel, IFormRepository, FormRepository>, IFormRepository
    {
        protected override string SearchField(FormModel item)
        {
            return item.Name;
        }

        public string GetNameById(int PortalId, int Id)
        {
            // Null when the form is missing or belongs to another portal.
            return Get(PortalId, Id)?.Name;
        }

        /// <summary>
        /// The portal's forms as a JSON list of Id, Name, Status, with the tab and module that
        /// manage them.
        /// </summary>
        public string GetSimpleFormsToJson(int PortalId, int TabId, int ModuleId)
        {
            // TabId and ModuleId are the arguments, copied unchanged into every element. A portal
            // with no forms gives "[]".
            return JsonConvert.SerializeObject(Get(PortalId).Select(x => new { x.Id, x.Name, x.Status, TabId, ModuleId }).ToList());
        }

        public bool SearchLikeAny(int PortalId, int FormId, string SearchText)
        {
            // A missing form compares as empty text, so it matches only an empty SearchText. Case
            // is ignored.
            return (GetNameById(PortalId, FormId) ?? "").IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }

    public class FormConfigRepository : RepositoryBase<FormConfigModel, IFormConfigRepository, FormConfigRepository>, IFormConfigRepository
    {
        protected override string SearchField(FormConfigModel item)
        {
            return item.Name;
        }

        public List<FormConfigModel> GetByFormId(int PortalId, int FormId)
        {
            // The portal condition keeps out rows of other portals that share the same FormId.
            return Find("WHERE PortalId = @0 AND FormId = @1", PortalId, FormId).ToList();
        }

        public void DeleteByFormId(int PortalId, int FormId)
        {
            // Deletes row by row, and each delete runs in its own context.
            foreach (var item in GetByFormId(PortalId, FormId))
            {
                Delete(item);
            }
        }

        public Dictionary<string, string> GetDictsByFormId(int PortalId, int FormId)
        {
            var dict = new Dictionary<string, string>();
            foreach (var item in GetByFormId(PortalId, FormId))
            {
                // Assigning through the indexer lets a later row with a repeated Name overwrite an
                // earlier one instead of throwing.
                dict[item.Name] = item.Value;
            }
            return dict;
        }

        /// <summary>
        /// Values holding a JSON object or array come back parsed (JObject, JArray); all others as
        /// the stored string.
        /// </summary>
        public Dictionary<string, object> GetSettingByFormId(int PortalId, int FormId)
        {
            var dict = new Dictionary<string, object>();
            foreach (var item in GetByFormId(PortalId, FormId))
            {
                object value = item.Value;
                var text = (item.Value ?? "").Trim();
                // Only text that starts with a brace or a bracket is tried as JSON. For example, "
                // [1,2] " becomes a JArray.
                if (text.StartsWith("{") || text.StartsWith("["))
                {
                    // A parse error, as with "{bad", keeps value as the stored string, untrimmed.
                    try
                    {
                        value = JToken.Parse(text);
                    }
                    catch (JsonException)
                    {
                    }
                }
                dict[item.Name] = value;
            }
            return dict;
        }

        public T GetValueByFormId<T>(int PortalId, int FormId, string SettingName, T DefaultValue)
        {
            // GetValue from DotNetNuke.Collections gives DefaultValue when SettingName is absent.
            return GetDictsByFormId(PortalId, FormId).GetValue(SettingName, DefaultValue);
        }

        /// <summary>
        /// Replaces the form's rows with one row per entry.
        /// </summary>
        public List<FormConfigModel> SaveByFormId(Dictionary<string, string> Config, int PortalId, int FormId)
        {
            // The old rows go first. Every Add runs in its own context, so a failure partway
            // leaves the old rows deleted and only the entries added up to that point.
            DeleteByFormId(PortalId, FormId);
            var list = new List<FormConfigModel>();
            foreach (var pair in Config)
            {
                // The objects returned in the list are the same ones passed to Add.
                var item = new FormConfigModel { PortalId = PortalId, FormId = FormId, Name = pair.Key, Value = pair.Value };
                Add(item);
                list.Add(item);
            }
            return list;
        }
    }

    public class RecordRepository : RepositoryBase<RecordModel, IRecordRepository, RecordRepository>, IRecordRepository
    {
        protected override string SearchField(RecordModel item)
        {
            // string.Join writes null fields as empty text. Joining with spaces lets one term hit
            // any of the four fields, and a term that contains a space can match across two of
            // them.
            return string.Join(" ", item.IpAddress, item.FormUrl, item.ReferringUrl, item.UserAgent);
        }

        /// <summary>
        /// Deletes the record with its field rows.
        /// </summary>
        public override void Delete(RecordModel entity)
        {
            // Removes the record row first, then its field rows, looked up by the record's own
            // PortalId and Id.
            base.Delete(entity);
            RecordDataRepository.Instance.DeleteByRecordId(entity.PortalId, entity.Id);
        }

        public int GetCountByFormId(int PortalId, int FormId)
        {
            // Loads the form's records and counts them in memory.
            return Find("WHERE PortalId = @0 AND FormId = @1", PortalId, FormId).Count();
        }

        public int GetUnreadByFormId(int PortalId, int FormId)
        {
            // A record counts as unread when IsRead is false.
            return Find("WHERE PortalId = @0 AND FormId = @1", PortalId, FormId).Count(x => !x.IsRead);
        }

        public void DeleteByFormId(int PortalId, int FormId)
        {
            foreach (var item in Find("WHERE PortalId = @0 AND FormId = @1", PortalId, FormId))
            {
                // Calls the override, so each record's field rows are deleted as well.
                Delete(item);
            }
        }
    }

    public class RecordDataRepository : RepositoryBase<RecordDataModel, IRecordDataRepository, RecordDataRepository>, IRecordDataRepository
    {
        protected override string SearchField(RecordDataModel item)
        {
            return item.Value;
        }

        public List<RecordDataModel> GetByRecordId(int PortalId, int RecordId)
        {
            return Find("WHERE PortalId = @0 AND RecordId = @1", PortalId, RecordId).ToList();
        }

        public void DeleteByRecordId(int PortalId, int RecordId)
        {
            // An empty list deletes nothing.
            Deletes(GetByRecordId(PortalId, RecordId));
        }

        public void Deletes(List<RecordDataModel> RecordDatas)
        {
            foreach (var item in RecordDatas)
            {
                Delete(item);
            }
        }

        /// <summary>
        /// Replaces the record's rows with one row per entry.
        /// </summary>
        public List<RecordDataModel> SaveByRecordId(Dictionary<string, string> Records, int PortalId, int RecordId)
        {
            // As in SaveByFormId, the old rows are removed first, and each step runs in its own
            // context.
            DeleteByRecordId(PortalId, RecordId);
            var list = new List<RecordDataModel>();
            foreach (var pair in Records)
            {
                var item = new RecordDataModel { PortalId = PortalId, RecordId = RecordId, Name = pair.Key, Value = pair.Value };
                Add(item);
                list.Add(item);
            }
            return list;
        }

        public bool SearchLikeAny(int PortalId, int RecordId, string SearchText)
        {
            // False when the record has no field rows. Null values count as empty text.
            return GetByRecordId(PortalId, RecordId).Any(x => (x.Value ?? "").IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }

    public class MailTemplateRepository : RepositoryBase<MailTemplateModel, IMailTemplateRepository, MailTemplateRepository>, IMailTemplateRepository
    {
        protected override string SearchField(MailTemplateModel item)
        {
            return item.Name;
        }

        /// <summary>
        /// A module-level template (FormId 0) of the portal by name, or null.
        /// </summary>
        public MailTemplateModel GetTemplate(int PortalId, string Name)
        {
            // When several rows share the name, the first row the query returns wins.
            return Find("WHERE PortalId = @0 AND FormId = @1 AND Name = @2", PortalId, 0, Name).FirstOrDefault();
        }

        public string GetNameById(int PortalId, int Id)
        {
            // Null when the template is missing or belongs to another portal.
            return Get(PortalId, Id)?.Name;
        }

        /// <summary>
        /// Fresh objects from the database on every call, so callers may change and re-add them as
        /// new rows.
        /// </summary>
        public List<MailTemplateModel> GetMailTemplatesByFormId(int PortalId, int FormId, bool? Status = null)
        {
            // The Status filter runs in memory after the query; a null Status keeps every row.
            return Find("WHERE PortalId = @0 AND FormId = @1", PortalId, FormId)
                .Where(x => Status == null || x.Status == Status.Value)
                .ToList();
        }
    }
}
