// Stand-in for DotNetNuke: the DAL2 mapping attributes (DotNetNuke.ComponentModel.DataAnnotations), only those the module uses.
using System;
using System.Web.Caching;

namespace DotNetNuke.ComponentModel.DataAnnotations
{
    [AttributeUsage(AttributeTargets.Class)]
    public class TableNameAttribute : Attribute
    {
        public TableNameAttribute(string tableName)
        {
            TableName = tableName;
        }

        public string TableName { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PrimaryKeyAttribute : Attribute
    {
        public PrimaryKeyAttribute(string columnName, string propertyName)
        {
            ColumnName = columnName;
            PropertyName = propertyName;
        }

        public string ColumnName { get; set; }
        public string PropertyName { get; set; }
    }

    /// <summary>
    /// Accepted and not acted on: the stand-in caches nothing.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class CacheableAttribute : Attribute
    {
        public CacheableAttribute(string cacheKey, CacheItemPriority priority, int timeOut)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ScopeAttribute : Attribute
    {
        public ScopeAttribute(string scope)
        {
            Scope = scope;
        }

        public string Scope { get; set; }
    }
}
