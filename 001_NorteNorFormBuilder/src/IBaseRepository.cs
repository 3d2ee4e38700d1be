/*
 * Declares the shared data operations that the form, config, mail template and record repositories
 * extend: add, update, delete, an unfiltered Get, a scoped Get, and Find with a SQL condition plus
 * its arguments.
 */
using System.Collections.Generic;
using DotNetNuke.Collections;
using System.Web;

using System.Linq.Expressions;
using System.Data.SqlClient;
using DotNetNuke.Data;
using DotNetNuke.ComponentModel;
namespace NorteNor.FormBuilder
{
    public interface IBaseRepository<TEntity>
    {
        void Add(TEntity entity);
        void Delete(TEntity entity);
        IEnumerable<TEntity> Find(string sqlCondition, params object[] args);
        IEnumerable<TEntity> Get();
        IEnumerable<TEntity> Get<TScope>(TScope scope);
        void Update(TEntity entity);
    }
}
