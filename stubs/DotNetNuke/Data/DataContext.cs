// Stand-in for DotNetNuke: DAL2 (DataContext, IDataContext, IRepository<T>) over SQLite, only the members the module calls.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using DotNetNuke.Common.Utilities;
using DotNetNuke.ComponentModel.DataAnnotations;
using Mono.Data.Sqlite;

namespace DotNetNuke.Data
{
    public interface IDataContext : IDisposable
    {
        IRepository<T> GetRepository<T>() where T : class;
        void BeginTransaction();
        void Commit();
        void RollbackTransaction();
    }

    public interface IRepository<T> where T : class
    {
        IEnumerable<T> Get();
        /// <summary>
        /// The rows whose [Scope] column equals scopeValue.
        /// </summary>
        IEnumerable<T> Get<TScope>(TScope scopeValue);
        T GetById<TProperty>(TProperty id);
        /// <summary>
        /// sqlCondition is "WHERE ..." (or just the condition, or "ORDER BY ...") with positional @0, @1 ... for args.
        /// </summary>
        IEnumerable<T> Find(string sqlCondition, params object[] args);
        /// <summary>
        /// Inserts every column but the primary key and sets the primary key property to the new row's id.
        /// </summary>
        void Insert(T item);
        void Update(T item);
        void Delete(T item);
    }

    /// <summary>
    /// A unit of work on the SQLite file at DatabasePath. Without a transaction each statement runs on its own
    /// connection; BeginTransaction opens one connection that the context's repositories use until Commit or
    /// RollbackTransaction (Dispose rolls back an open transaction).
    /// </summary>
    public class DataContext : IDataContext
    {
        private static string _databasePath;
        private SqliteConnection _connection;
        private SqliteTransaction _transaction;

        /// <summary>
        /// The database file: appSettings "DatabasePath" (app-relative "~/..." allowed), else ~/App_Data/Database.sqlite.
        /// </summary>
        public static string DatabasePath
        {
            get
            {
                if (_databasePath == null)
                {
                    string path = ConfigurationManager.AppSettings["DatabasePath"];
                    _databasePath = AppPath.Map(string.IsNullOrEmpty(path) ? "~/App_Data/Database.sqlite" : path);
                }
                return _databasePath;
            }
            set { _databasePath = value; }
        }

        public static IDataContext Instance()
        {
            return new DataContext();
        }

        public IRepository<T> GetRepository<T>() where T : class
        {
            return new Repository<T>(this);
        }

        public void BeginTransaction()
        {
            // A second BeginTransaction throws here; DNN's PetaPoco-based context nests it
            // instead.
            if (_transaction != null)
            {
                throw new InvalidOperationException("A transaction is already open on this data context.");
            }
            _connection = Open();
            // ReadCommitted gives a deferred "BEGIN", so other connections are not locked out until this one writes.
            _transaction = _connection.BeginTransaction(IsolationLevel.ReadCommitted);
        }

        public void Commit()
        {
            _transaction.Commit();
            Close();
        }

        public void RollbackTransaction()
        {
            _transaction.Rollback();
            Close();
        }

        public void Dispose()
        {
            if (_transaction != null)
            {
                RollbackTransaction();
            }
        }

        private void Close()
        {
            _transaction.Dispose();
            _connection.Dispose();
            _transaction = null;
            _connection = null;
        }

        private static SqliteConnection Open()
        {
            string directory = Path.GetDirectoryName(DatabasePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            var builder = new SqliteConnectionStringBuilder { DataSource = DatabasePath, Version = 3 };
            var connection = new SqliteConnection(builder.ConnectionString);
            connection.Open();
            using (var command = new SqliteCommand("PRAGMA busy_timeout = 30000", connection))
            {
                command.ExecuteNonQuery();
            }
            return connection;
        }

        /// <summary>
        /// Runs work with a command for sql and args (bound as @0, @1 ...), on the transaction's connection if one is open.
        /// </summary>
        internal TResult Run<TResult>(string sql, object[] args, Func<SqliteCommand, TResult> work)
        {
            SqliteConnection connection = _connection ?? Open();
            try
            {
                using (var command = new SqliteCommand(sql, connection, _transaction))
                {
                    for (int i = 0; i < args.Length; i++)
                    {
                        command.Parameters.Add(new SqliteParameter("@" + i, DbValue(args[i])));
                    }
                    return work(command);
                }
            }
            finally
            {
                if (_connection == null)
                {
                    connection.Dispose();
                }
            }
        }

        internal int Execute(string sql, params object[] args)
        {
            return Run(sql, args, command => command.ExecuteNonQuery());
        }

        internal object Scalar(string sql, params object[] args)
        {
            return Run(sql, args, command => command.ExecuteScalar());
        }

        /// <summary>
        /// Rows as T, each column copied to the writable property of the same name (case-insensitive), if any.
        /// </summary>
        internal List<T> Query<T>(string sql, params object[] args)
        {
            return Run(sql, args, command =>
            {
                var list = new List<T>();
                using (IDataReader reader = command.ExecuteReader())
                {
                    var properties = new PropertyInfo[reader.FieldCount];
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        properties[i] = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                            .FirstOrDefault(p => p.CanWrite && p.GetIndexParameters().Length == 0 && string.Equals(p.Name, reader.GetName(i), StringComparison.OrdinalIgnoreCase));
                    }
                    while (reader.Read())
                    {
                        T item = (T)Activator.CreateInstance(typeof(T), true);
                        for (int i = 0; i < properties.Length; i++)
                        {
                            if (properties[i] != null)
                            {
                                properties[i].SetValue(item, ChangeType(reader.GetValue(i), properties[i].PropertyType));
                            }
                        }
                        list.Add(item);
                    }
                }
                return list;
            });
        }

        private static object DbValue(object value)
        {
            if (value == null)
            {
                return DBNull.Value;
            }
            if (value is Enum)
            {
                return Convert.ToInt64(value);
            }
            if (value is bool)
            {
                return (bool)value ? 1 : 0;
            }
            if (value is Guid)
            {
                return value.ToString();
            }
            return value;
        }

        internal static object ChangeType(object value, Type type)
        {
            Type target = Nullable.GetUnderlyingType(type) ?? type;
            if (value == null || value is DBNull)
            {
                return type.IsValueType && target == type ? Activator.CreateInstance(type) : null;
            }
            if (target.IsInstanceOfType(value))
            {
                return value;
            }
            if (target.IsEnum)
            {
                return value is string ? Enum.Parse(target, (string)value, true) : Enum.ToObject(target, Convert.ToInt64(value));
            }
            if (target == typeof(Guid))
            {
                return value is byte[] ? new Guid((byte[])value) : new Guid(value.ToString());
            }
            if (target == typeof(bool) && value is string)
            {
                return (string)value == "1" || string.Equals((string)value, "true", StringComparison.OrdinalIgnoreCase);
            }
            if (target == typeof(DateTime) && value is string)
            {
                return DateTime.Parse((string)value, CultureInfo.InvariantCulture);
            }
            return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Creates the stand-in's own tables and, on an empty database, the seed: portal 0 with its Home page, the
        /// users host (superuser), admin (Administrators) and user (Registered Users), one form-builder module
        /// instance (ModuleID 1 on TabID 1) and the host settings. Safe to call at every start.
        /// </summary>
        public static void EnsureDatabase()
        {
            var context = new DataContext();
            context.BeginTransaction();
            try
            {
                context.Execute(@"
CREATE TABLE IF NOT EXISTS HostSettings (SettingName TEXT PRIMARY KEY, SettingValue TEXT);
CREATE TABLE IF NOT EXISTS Portals (PortalID INTEGER PRIMARY KEY, PortalName TEXT, GUID TEXT, DefaultLanguage TEXT);
CREATE TABLE IF NOT EXISTS PortalSettings (PortalID INTEGER, SettingName TEXT, SettingValue TEXT, PRIMARY KEY (PortalID, SettingName));
CREATE TABLE IF NOT EXISTS Tabs (TabID INTEGER PRIMARY KEY AUTOINCREMENT, PortalID INTEGER, TabName TEXT, Title TEXT, Level INTEGER, IsVisible INTEGER, IsDeleted INTEGER, CultureCode TEXT);
CREATE TABLE IF NOT EXISTS Users (UserID INTEGER PRIMARY KEY AUTOINCREMENT, PortalID INTEGER, Username TEXT UNIQUE, DisplayName TEXT, Email TEXT, IsSuperUser INTEGER);
CREATE TABLE IF NOT EXISTS UserRoles (UserRoleID INTEGER PRIMARY KEY AUTOINCREMENT, UserID INTEGER, RoleName TEXT);
CREATE TABLE IF NOT EXISTS DesktopModules (DesktopModuleID INTEGER PRIMARY KEY AUTOINCREMENT, ModuleName TEXT, FolderName TEXT, FriendlyName TEXT);
CREATE TABLE IF NOT EXISTS Modules (ModuleID INTEGER PRIMARY KEY AUTOINCREMENT, TabID INTEGER, PortalID INTEGER, DesktopModuleID INTEGER, ModuleTitle TEXT);
CREATE TABLE IF NOT EXISTS ModuleSettings (ModuleID INTEGER, SettingName TEXT, SettingValue TEXT, PRIMARY KEY (ModuleID, SettingName));
CREATE TABLE IF NOT EXISTS Folders (FolderID INTEGER PRIMARY KEY AUTOINCREMENT, PortalID INTEGER, FolderPath TEXT, CreatedOnDate DATETIME);
CREATE TABLE IF NOT EXISTS Files (FileId INTEGER PRIMARY KEY AUTOINCREMENT, PortalId INTEGER, FolderId INTEGER, Folder TEXT, FileName TEXT, Extension TEXT, Size INTEGER, Width INTEGER, Height INTEGER, ContentType TEXT, SHA1Hash TEXT, Title TEXT, Description TEXT, IsEnabled INTEGER, CreatedByUserID INTEGER, CreatedOnDate DATETIME, LastModifiedOnDate DATETIME);
CREATE TABLE IF NOT EXISTS Schedule (ScheduleID INTEGER PRIMARY KEY AUTOINCREMENT, TypeFullName TEXT, TimeLapse INTEGER, TimeLapseMeasurement TEXT, RetryTimeLapse INTEGER, RetryTimeLapseMeasurement TEXT, RetainHistoryNum INTEGER, ObjectDependencies TEXT, FriendlyName TEXT, Enabled INTEGER, CatchUpEnabled INTEGER);");
                if (Convert.ToInt64(context.Scalar("SELECT COUNT(*) FROM Portals")) == 0)
                {
                    context.Execute("INSERT INTO Portals (PortalID, PortalName, GUID, DefaultLanguage) VALUES (0, @0, @1, @2)", "My Website", Guid.NewGuid(), "en-US");
                    context.Execute("INSERT INTO Tabs (TabID, PortalID, TabName, Title, Level, IsVisible, IsDeleted, CultureCode) VALUES (1, 0, @0, @0, 0, 1, 0, @1)", "Home", "");
                    context.Execute("INSERT INTO Users (UserID, PortalID, Username, DisplayName, Email, IsSuperUser) VALUES (1, -1, @0, @1, @2, 1)", "host", "SuperUser Account", "host@example.com");
                    context.Execute("INSERT INTO Users (UserID, PortalID, Username, DisplayName, Email, IsSuperUser) VALUES (2, 0, @0, @1, @2, 0)", "admin", "Administrator Account", "admin@example.com");
                    context.Execute("INSERT INTO Users (UserID, PortalID, Username, DisplayName, Email, IsSuperUser) VALUES (3, 0, @0, @1, @2, 0)", "user", "Registered User", "user@example.com");
                    context.Execute("INSERT INTO UserRoles (UserID, RoleName) VALUES (2, @0), (2, @1), (3, @1)", "Administrators", "Registered Users");
                    context.Execute("INSERT INTO DesktopModules (DesktopModuleID, ModuleName, FolderName, FriendlyName) VALUES (1, @0, @1, @2)", "NorteNor.FormBuilder", "NorteNor_FormBuilder", "NorteNor FormBuilder");
                    context.Execute("INSERT INTO Modules (ModuleID, TabID, PortalID, DesktopModuleID, ModuleTitle) VALUES (1, 1, 0, 1, @0)", "NorteNor FormBuilder");
                    context.Execute("INSERT INTO HostSettings (SettingName, SettingValue) VALUES ('GUID', @0), ('HostEmail', @1), ('SMTPServer', ''), ('SMTPAuthentication', '0'), ('SMTPUsername', ''), ('SMTPPassword', ''), ('SMTPEnableSSL', 'False'), ('FileExtensions', @2)",
                        Guid.NewGuid(), "host@example.com", "jpg,jpeg,jpe,gif,bmp,png,webp,svg,ico,doc,docx,xls,xlsx,ppt,pptx,pdf,txt,csv,rtf,xml,css,zip,rar,7z,mp3,mp4,wav,webm,ogg,avi,mov,wmv");
                }
                context.Commit();
            }
            finally
            {
                context.Dispose();
            }
        }

        public static bool TableExists(string table)
        {
            return Convert.ToInt64(new DataContext().Scalar("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = @0", table)) > 0;
        }

        /// <summary>
        /// Runs an install script (SQLite dialect) in one transaction: batches split at "GO" lines, the DNN tokens
        /// {databaseOwner} and {objectQualifier} removed.
        /// </summary>
        public static void ExecuteScript(string sql)
        {
            var context = new DataContext();
            context.BeginTransaction();
            try
            {
                foreach (string batch in Regex.Split(sql, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                {
                    string statement = batch.Replace("{databaseOwner}", "").Replace("{objectQualifier}", "").Trim();
                    if (statement.Length > 0)
                    {
                        context.Execute(statement);
                    }
                }
                context.Commit();
            }
            finally
            {
                context.Dispose();
            }
        }
    }

    /// <summary>
    /// A table by [TableName] (else the class name), its key by [PrimaryKey] (else "ID") and its scope by [Scope];
    /// properties without a column of the same name are left out.
    /// </summary>
    internal class Repository<T> : IRepository<T> where T : class
    {
        private readonly DataContext _context;
        private readonly string _table;
        private readonly string _keyColumn;
        private readonly PropertyInfo _keyProperty;
        private readonly string _scopeColumn;

        public Repository(DataContext context)
        {
            _context = context;
            var tableName = typeof(T).GetCustomAttribute<TableNameAttribute>();
            var primaryKey = typeof(T).GetCustomAttribute<PrimaryKeyAttribute>();
            var scope = typeof(T).GetCustomAttribute<ScopeAttribute>();
            _table = tableName != null ? tableName.TableName : typeof(T).Name;
            _keyColumn = primaryKey != null ? primaryKey.ColumnName : "ID";
            _keyProperty = Property(primaryKey != null ? primaryKey.PropertyName : _keyColumn);
            _scopeColumn = scope?.Scope;
        }

        public IEnumerable<T> Get()
        {
            return _context.Query<T>($"SELECT * FROM [{_table}]");
        }

        public IEnumerable<T> Get<TScope>(TScope scopeValue)
        {
            if (_scopeColumn == null)
            {
                throw new NotSupportedException(typeof(T).Name + " has no [Scope] attribute.");
            }
            return _context.Query<T>($"SELECT * FROM [{_table}] WHERE [{_scopeColumn}] = @0", scopeValue);
        }

        public T GetById<TProperty>(TProperty id)
        {
            return _context.Query<T>($"SELECT * FROM [{_table}] WHERE [{_keyColumn}] = @0", id).FirstOrDefault();
        }

        public IEnumerable<T> Find(string sqlCondition, params object[] args)
        {
            string condition = (sqlCondition ?? string.Empty).Trim();
            if (condition.Length > 0 && !Regex.IsMatch(condition, @"^(WHERE|ORDER\s+BY)\b", RegexOptions.IgnoreCase))
            {
                condition = "WHERE " + condition;
            }
            return _context.Query<T>($"SELECT * FROM [{_table}] {condition}", args ?? new object[0]);
        }

        public void Insert(T item)
        {
            var columns = Columns().Where(c => !string.Equals(c.Key, _keyColumn, StringComparison.OrdinalIgnoreCase)).ToList();
            string sql = $"INSERT INTO [{_table}] ({string.Join(", ", columns.Select(c => "[" + c.Key + "]"))}) VALUES ({string.Join(", ", columns.Select((c, i) => "@" + i))}); SELECT last_insert_rowid();";
            object id = _context.Scalar(sql, columns.Select(c => c.Value.GetValue(item)).ToArray());
            _keyProperty.SetValue(item, DataContext.ChangeType(id, _keyProperty.PropertyType));
        }

        public void Update(T item)
        {
            var columns = Columns().Where(c => !string.Equals(c.Key, _keyColumn, StringComparison.OrdinalIgnoreCase)).ToList();
            var args = columns.Select(c => c.Value.GetValue(item)).ToList();
            args.Add(_keyProperty.GetValue(item));
            _context.Execute($"UPDATE [{_table}] SET {string.Join(", ", columns.Select((c, i) => "[" + c.Key + "] = @" + i))} WHERE [{_keyColumn}] = @{columns.Count}", args.ToArray());
        }

        public void Delete(T item)
        {
            _context.Execute($"DELETE FROM [{_table}] WHERE [{_keyColumn}] = @0", _keyProperty.GetValue(item));
        }

        /// <summary>
        /// The table's columns (from the database) paired with the readable properties of the same name.
        /// </summary>
        private List<KeyValuePair<string, PropertyInfo>> Columns()
        {
            return _context.Query<ColumnInfo>($"PRAGMA table_info([{_table}])")
                .Select(c => new KeyValuePair<string, PropertyInfo>(c.Name, Property(c.Name)))
                .Where(c => c.Value != null && c.Value.CanRead)
                .ToList();
        }

        private static PropertyInfo Property(string name)
        {
            return typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(p => p.GetIndexParameters().Length == 0 && string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        private class ColumnInfo
        {
            public string Name { get; set; }
        }
    }
}
