// Stand-in for the Azure Mobile Apps SQLite store (Microsoft.Azure.Mobile.Client.SQLiteStore 4.x):
// one SQLite file in the device folder with a table per DefineTable<T> (id, row JSON), the
// operation queue (__operations) and the pull tokens per (table, queryId) (__deltatokens).
// Callers hold Lock around every call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Data.Sqlite;
using Microsoft.WindowsAzure.MobileServices.Sync;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.WindowsAzure.MobileServices.SQLiteStore
{
    /// <summary>
    /// Each row is kept as a single JSON text column keyed by id, whereas the SDK's SQLite store
    /// gives every property its own typed column. Tables are created on first use under any name. A
    /// table that was never passed to DefineTable still works here, but the SDK's store throws
    /// InvalidOperationException for an undefined table.
    /// </summary>
    public class MobileServiceSQLiteStore : IMobileServiceLocalStore
    {
        readonly string path;
        readonly HashSet<string> defined = new HashSet<string>();
        readonly HashSet<string> created = new HashSet<string>();
        SqliteConnection db;

        internal readonly SemaphoreSlim Lock = new SemaphoreSlim(1, 1);

        // A relative file name lives in the device folder (TIMESHEET_DEVICE_DIR).
        public MobileServiceSQLiteStore(string fileName)
        {
            path = Path.Combine(DeviceFolder.Get(), fileName);
        }

        public void DefineTable<T>()
        {
            // Calling this after Open still has an effect here. The SDK's store throws
            // InvalidOperationException once it has been initialized.
            defined.Add(typeof(T).Name);
        }

        internal void Open()
        {
            if (db != null)
            {
                return;
            }
            db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path }.ToString());
            db.Open();
            Exec("CREATE TABLE IF NOT EXISTS __operations (seq INTEGER PRIMARY KEY AUTOINCREMENT, tbl TEXT NOT NULL, itemId TEXT NOT NULL, kind INTEGER NOT NULL, item TEXT NOT NULL)");
            Exec("CREATE TABLE IF NOT EXISTS __deltatokens (tbl TEXT NOT NULL, queryId TEXT NOT NULL, token TEXT NOT NULL, PRIMARY KEY (tbl, queryId))");
            foreach (var table in defined)
            {
                Table(table);
            }
        }

        internal List<JObject> All(string table)
        {
            return Rows($"SELECT json FROM {Table(table)} ORDER BY rowid").Select(r => (JObject)Json.Parse((string)r[0])).ToList();
        }

        internal JObject Get(string table, string id)
        {
            return Rows($"SELECT json FROM {Table(table)} WHERE id = $0", id).Select(r => (JObject)Json.Parse((string)r[0])).FirstOrDefault();
        }

        internal void Put(string table, JObject row)
        {
            Exec($"INSERT INTO {Table(table)} (id, json) VALUES ($0, $1) ON CONFLICT(id) DO UPDATE SET json = excluded.json", Json.Id(row), row.ToString(Formatting.None));
        }

        internal void Remove(string table, string id)
        {
            Exec($"DELETE FROM {Table(table)} WHERE id = $0", id);
        }

        internal long CountOperations(string table)
        {
            return (long)Rows("SELECT COUNT(*) FROM __operations WHERE $0 IS NULL OR tbl = $0", table)[0][0];
        }

        // Queued operations in order, optionally of one table / one item, after a sequence number.
        internal List<Operation> Operations(string table, string id, long after)
        {
            return Rows("SELECT seq, tbl, itemId, kind, item FROM __operations WHERE seq > $0 AND ($1 IS NULL OR tbl = $1) AND ($2 IS NULL OR itemId = $2) ORDER BY seq", after, table, id)
                .Select(r => new Operation
                {
                    Seq = (long)r[0],
                    Table = (string)r[1],
                    Id = (string)r[2],
                    Kind = (MobileServiceTableOperationKind)(long)r[3],
                    Item = (JObject)Json.Parse((string)r[4]),
                })
                .ToList();
        }

        internal void AddOperation(string table, string id, MobileServiceTableOperationKind kind, JObject item)
        {
            Exec("INSERT INTO __operations (tbl, itemId, kind, item) VALUES ($0, $1, $2, $3)", table, id, (int)kind, item.ToString(Formatting.None));
        }

        internal void UpdateOperation(long seq, MobileServiceTableOperationKind kind, JObject item)
        {
            Exec("UPDATE __operations SET kind = $1, item = $2 WHERE seq = $0", seq, (int)kind, item.ToString(Formatting.None));
        }

        internal void DeleteOperation(long seq)
        {
            Exec("DELETE FROM __operations WHERE seq = $0", seq);
        }

        internal void DeleteOperations(string table)
        {
            Exec("DELETE FROM __operations WHERE tbl = $0", table);
        }

        internal string GetToken(string table, string queryId)
        {
            return Rows("SELECT token FROM __deltatokens WHERE tbl = $0 AND queryId = $1", table, queryId).Select(r => (string)r[0]).FirstOrDefault();
        }

        // A null token removes it (the next pull with that queryId fetches everything).
        internal void SetToken(string table, string queryId, string token)
        {
            if (token == null)
            {
                Exec("DELETE FROM __deltatokens WHERE tbl = $0 AND queryId = $1", table, queryId);
            }
            else
            {
                Exec("INSERT INTO __deltatokens (tbl, queryId, token) VALUES ($0, $1, $2) ON CONFLICT(tbl, queryId) DO UPDATE SET token = excluded.token", table, queryId, token);
            }
        }

        string Table(string table)
        {
            var name = "\"" + table.Replace("\"", "\"\"") + "\"";
            if (created.Add(table))
            {
                Exec($"CREATE TABLE IF NOT EXISTS {name} (id TEXT PRIMARY KEY, json TEXT NOT NULL)");
            }
            return name;
        }

        SqliteCommand Command(string sql, object[] args)
        {
            if (db == null)
            {
                throw new InvalidOperationException("The store is not initialized.");
            }
            var cmd = db.CreateCommand();
            cmd.CommandText = sql;
            for (var i = 0; i < args.Length; i++)
            {
                cmd.Parameters.AddWithValue("$" + i, args[i] ?? DBNull.Value);
            }
            return cmd;
        }

        void Exec(string sql, params object[] args)
        {
            using var cmd = Command(sql, args);
            cmd.ExecuteNonQuery();
        }

        List<object[]> Rows(string sql, params object[] args)
        {
            using var cmd = Command(sql, args);
            using var reader = cmd.ExecuteReader();
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            return rows;
        }
    }

    internal sealed class Operation
    {
        public long Seq;
        public string Table;
        public string Id;
        public MobileServiceTableOperationKind Kind;
        public JObject Item;
    }
}
