/*
 * Stand-in for the Windows Phone 7.1 runtime: application settings, LINQ to SQL and HttpUtility.
 * Settings and database rows are kept as JSON in files of the application's isolated store, so
 * they outlast the process.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace System.IO.IsolatedStorage
{
    public sealed class IsolatedStorageSettings
    {
        private const string FileName = "__ApplicationSettings";
        private static IsolatedStorageSettings applicationSettings;
        private readonly Dictionary<string, string> values;

        private IsolatedStorageSettings()
        {
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                values = store.FileExists(FileName)
                    ? JsonSerializer.Deserialize<Dictionary<string, string>>(ReadAll(store, FileName))
                    : new Dictionary<string, string>();
            }
        }

        public static IsolatedStorageSettings ApplicationSettings
        {
            get { return applicationSettings ?? (applicationSettings = new IsolatedStorageSettings()); }
        }

        public bool Contains(string key) { return values.ContainsKey(key); }

        /// <summary>Values are kept as text; each change is written to the store at once.</summary>
        public object this[string key]
        {
            get { return values[key]; }
            // The value is stored as its text, so reading it back gives a string, never the number
            // or object that was set, and each set writes the file. The real settings keep the
            // object itself and write the store on Save or when the app closes.
            set { values[key] = Convert.ToString(value); Save(); }
        }

        public bool Remove(string key)
        {
            bool removed = values.Remove(key);
            Save();
            return removed;
        }

        private void Save()
        {
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                WriteAll(store, FileName, JsonSerializer.Serialize(values));
            }
        }

        internal static string ReadAll(IsolatedStorageFile store, string name)
        {
            using (StreamReader reader = new StreamReader(store.OpenFile(name, FileMode.Open))) return reader.ReadToEnd();
        }

        internal static void WriteAll(IsolatedStorageFile store, string name, string text)
        {
            using (StreamWriter writer = new StreamWriter(store.OpenFile(name, FileMode.Create))) writer.Write(text);
        }
    }
}

namespace System.Data.Linq.Mapping
{
    public enum AutoSync { Default, OnInsert }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TableAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class ColumnAttribute : Attribute
    {
        public string DbType { get; set; }
        public bool IsDbGenerated { get; set; }
        public bool IsPrimaryKey { get; set; }
        public bool CanBeNull { get; set; }
        public AutoSync AutoSync { get; set; }
    }
}

namespace System.Data.Linq
{
    using System.Data.Linq.Mapping;

    internal interface ITable
    {
        void Read(JsonElement stored);
        string Submit();
    }

    /// <summary>Rows of one table; inserts and deletes take effect at SubmitChanges.</summary>
    public sealed class Table<TEntity> : IEnumerable<TEntity>, ITable where TEntity : class
    {
        private List<TEntity> rows = new List<TEntity>();
        private readonly List<TEntity> inserts = new List<TEntity>();
        private readonly List<TEntity> deletes = new List<TEntity>();

        public void InsertOnSubmit(TEntity entity) { inserts.Add(entity); }
        public void DeleteOnSubmit(TEntity entity) { deletes.Add(entity); }

        public IEnumerator<TEntity> GetEnumerator() { return rows.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        void ITable.Read(JsonElement stored) { rows = stored.Deserialize<List<TEntity>>(); }

        /// <summary>Applies the changes, fills each generated key, and gives the rows as JSON.</summary>
        string ITable.Submit()
        {
            rows.RemoveAll(deletes.Contains);
            PropertyInfo key = typeof(TEntity).GetProperties().FirstOrDefault(p =>
                p.GetCustomAttributes(typeof(ColumnAttribute), false).Cast<ColumnAttribute>().Any(c => c.IsDbGenerated));
            foreach (TEntity entity in inserts)
            {
                if (key != null) key.SetValue(entity, rows.Select(r => (int)key.GetValue(r)).DefaultIfEmpty(0).Max() + 1);
                rows.Add(entity);
            }
            inserts.Clear();
            deletes.Clear();
            return JsonSerializer.Serialize(rows);
        }
    }

    /// <summary>
    /// A database in the isolated-store file that "Data Source=isostore:/FILE" names. The Table
    /// fields of a subclass are its tables; all of them are kept in that one file.
    /// </summary>
    public class DataContext : IDisposable
    {
        private readonly string file;
        private readonly Dictionary<string, ITable> tables = new Dictionary<string, ITable>();

        public DataContext(string fileOrConnection)
        {
            file = fileOrConnection.Substring(fileOrConnection.IndexOf("isostore:/") + 10);
            Dictionary<string, JsonElement> stored = null;
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (store.FileExists(file)) stored = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(IsolatedStorageSettings.ReadAll(store, file));
            }
            foreach (FieldInfo field in GetType().GetFields().Where(f => f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(Table<>)))
            {
                ITable table = (ITable)Activator.CreateInstance(field.FieldType);
                field.SetValue(this, table);
                tables[field.Name] = table;
                if (stored != null && stored.ContainsKey(field.Name)) table.Read(stored[field.Name]);
            }
        }

        public bool DatabaseExists()
        {
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication()) return store.FileExists(file);
        }

        public void CreateDatabase() { SubmitChanges(); }

        public void SubmitChanges()
        {
            string text = "{" + string.Join(",", tables.Select(t => JsonSerializer.Serialize(t.Key) + ":" + t.Value.Submit())) + "}";
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                IsolatedStorageSettings.WriteAll(store, file, text);
            }
        }

        /// <summary>
        /// Does nothing, since every store access here opens and closes its own handle. The real
        /// DataContext releases its database connection.
        /// </summary>
        public void Dispose() { }
    }
}

namespace System.Net
{
    /// <summary>Windows Phone's HttpUtility, handed on to WebUtility.</summary>
    public static class HttpUtility
    {
        public static string UrlEncode(string url) { return WebUtility.UrlEncode(url); }
        public static string UrlDecode(string url) { return WebUtility.UrlDecode(url); }
    }
}
