// Stand-in for the app's Azure Mobile Apps backend and its notification hub: offline-sync tables
// (id, version, createdAt, updatedAt, soft delete, row JSON) in a SQLite file under BACKEND_DATA_DIR,
// the one custom API (updatetags) and a push queue per installation that the device head fetches
// (a notification or chat message inserted with CanSendPush is pushed to its user).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Backend
{
    public static class Program
    {
        // dotnet run --project stubs/Backend -- --urls http://127.0.0.1:5080 (data: BACKEND_DATA_DIR, default ./backend-data)
        public static async Task Main(string[] args)
        {
            var config = new ConfigurationBuilder().AddEnvironmentVariables().AddCommandLine(args).Build();
            var app = await BackendServer.StartAsync(config["urls"] ?? "http://127.0.0.1:5080", config["BACKEND_DATA_DIR"] ?? "./backend-data");
            Console.WriteLine($"Backend listening on {BackendServer.Address(app)}");
            await app.WaitForShutdownAsync();
        }
    }

    public static class BackendServer
    {
        // Starts the backend on url (port 0 = any free port; see Address) with its rows in dataDir.
        public static async Task<WebApplication> StartAsync(string url, string dataDir)
        {
            var builder = WebApplication.CreateBuilder();
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.UseUrls(url);
            var app = builder.Build();
            Map(app, new Store(dataDir));
            await app.StartAsync();
            return app;
        }

        // The first address the started server listens on, e.g. http://127.0.0.1:41234.
        public static string Address(WebApplication app)
        {
            return app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
        }

        static void Map(WebApplication app, Store db)
        {
            app.Lifetime.ApplicationStopped.Register(db.Dispose);

            // This stub accepts only the since parameter and returns every matching row in one
            // array, soft-deleted rows included. The Azure Mobile Apps service instead takes OData
            // query options such as $filter, $top and $skip, and leaves out deleted rows unless
            // __includeDeleted is requested.
            app.MapGet("/tables/{table}", (string table, string since) => Json(200, db.Read(table, since)));
            app.MapPost("/tables/{table}", async (string table, HttpRequest request) =>
            {
                var (status, row) = db.Insert(table, await Body(request) as JsonObject ?? new JsonObject());
                return Json(status, row);
            });
            app.MapMethods("/tables/{table}/{id}", new[] { "PATCH" }, async (string table, string id, HttpRequest request) =>
            {
                var (status, row) = db.Write(table, id, IfMatch(request), await Body(request) as JsonObject ?? new JsonObject());
                return Json(status, row);
            });
            app.MapDelete("/tables/{table}/{id}", (string table, string id, HttpRequest request) =>
            {
                var (status, row) = db.Write(table, id, IfMatch(request), null);
                return Json(status, row);
            });
            app.MapPost("/api/updatetags/{installationId}", async (string installationId, HttpRequest request) =>
            {
                var tags = await Body(request) as JsonArray ?? new JsonArray();
                db.SetInstallation(installationId, "tags", tags.ToJsonString());
                return Json(200, tags);
            });
            app.MapPut("/push/installations/{installationId}", async (string installationId, HttpRequest request) =>
            {
                var body = await Body(request);
                db.SetInstallation(installationId, "template", (string)body?["template"]);
                return Json(200, new JsonObject());
            });
            // Azure Notification Hubs delivers pushes through the platform push services. Here
            // they wait in a table until the device polls this route, and each fetch deletes the
            // pushes it returns.
            app.MapGet("/push/{installationId}", (string installationId) => Json(200, db.TakePushes(installationId)));
        }

        static readonly JsonSerializerOptions Options = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        static IResult Json(int status, JsonNode body)
        {
            return Results.Content(body == null ? "" : body.ToJsonString(Options), "application/json", null, status);
        }

        static async Task<JsonNode> Body(HttpRequest request)
        {
            var text = await new StreamReader(request.Body).ReadToEndAsync();
            return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
        }

        // If-Match: "version" (W/ and quotes stripped); none or * = unconditional.
        static string IfMatch(HttpRequest request)
        {
            var value = request.Headers.IfMatch.ToString().Trim();
            if (value.StartsWith("W/"))
            {
                value = value.Substring(2);
            }
            value = value.Trim('"');
            return value == "" || value == "*" ? null : value;
        }

        internal static string Escape(string value)
        {
            var text = JsonSerializer.Serialize(value ?? "", Options);
            return text.Substring(1, text.Length - 2);
        }
    }

    sealed class Store : IDisposable
    {
        static readonly string[] SystemColumns = { "id", "version", "createdAt", "updatedAt", "deleted" };
        readonly SqliteConnection db;
        readonly HashSet<string> created = new HashSet<string>();
        readonly object gate = new object();
        long last;

        public Store(string dataDir)
        {
            Directory.CreateDirectory(dataDir);
            db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(dataDir, "backend.db"), Pooling = false }.ToString());
            db.Open();
            Exec("CREATE TABLE IF NOT EXISTS __meta (key TEXT PRIMARY KEY, value TEXT)");
            Exec("CREATE TABLE IF NOT EXISTS __installations (id TEXT PRIMARY KEY, tags TEXT, template TEXT)");
            Exec("CREATE TABLE IF NOT EXISTS __pushes (seq INTEGER PRIMARY KEY AUTOINCREMENT, installationId TEXT, body TEXT)");
            last = long.Parse(Rows("SELECT value FROM __meta WHERE key = 'last'").Select(r => (string)r[0]).FirstOrDefault() ?? "0");
        }

        public void Dispose()
        {
            lock (gate)
            {
                db.Dispose();
            }
        }

        // Rows changed strictly after since (deleted ones included), oldest first; all without since.
        public JsonArray Read(string table, string since)
        {
            lock (gate)
            {
                var after = since == null ? "" : Stamp(DateTimeOffset.Parse(since, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal).UtcTicks);
                return new JsonArray(Rows($"SELECT * FROM {Table(table)} WHERE updatedAt > $0 ORDER BY updatedAt", after).Select(r => (JsonNode)Row(r)).ToArray());
            }
        }

        public (int, JsonNode) Insert(string table, JsonObject body)
        {
            lock (gate)
            {
                var id = (string)Get(body, "id") ?? Guid.NewGuid().ToString();
                var current = Find(table, id);
                if (current != null)
                {
                    return (409, current);
                }
                var stamp = Next();
                Exec($"INSERT INTO {Table(table)} (id, version, createdAt, updatedAt, deleted, json) VALUES ($0, $1, $2, $2, $3, $4)",
                    id, NewVersion(), stamp, Flag(body, "deleted") ? 1 : 0, Data(body).ToJsonString());
                var row = Find(table, id);
                if (table == "NotificationItem" && Flag(row, "CanSendPush"))
                {
                    QueuePushes(row);
                }
                if (table == "MessageItem" && Flag(row, "CanSendPush"))
                {
                    // A chat message goes out as its sender's name and text, with its conversation and id.
                    QueuePushes(new JsonObject
                    {
                        ["UserId"] = Get(row, "UserId")?.DeepClone(),
                        ["NotificationSentByUserName"] = Get(row, "MessageSentByUserName")?.DeepClone(),
                        ["NotificationText"] = Get(row, "MessageData")?.DeepClone(),
                        ["NotificationConversationId"] = Get(row, "MessageConversationId")?.DeepClone(),
                        ["NotificationMessageId"] = id,
                    });
                }
                return (201, row);
            }
        }

        // PATCH (body merged into the row) or, with body null, DELETE (soft).
        public (int, JsonNode) Write(string table, string id, string ifMatch, JsonObject body)
        {
            lock (gate)
            {
                var current = Find(table, id);
                if (current == null || (bool)current["deleted"])
                {
                    return (404, null);
                }
                if (ifMatch != null && ifMatch != (string)current["version"])
                {
                    return (412, current);
                }
                var data = Data(current);
                var deleted = body == null || Flag(body, "deleted");
                foreach (var (name, value) in Data(body ?? new JsonObject()))
                {
                    data[name] = value?.DeepClone();
                }
                Exec($"UPDATE {Table(table)} SET version = $1, updatedAt = $2, deleted = $3, json = $4 WHERE id = $0",
                    id, NewVersion(), Next(), deleted ? 1 : 0, data.ToJsonString());
                return (200, Find(table, id));
            }
        }

        public void SetInstallation(string id, string column, string value)
        {
            lock (gate)
            {
                Exec($"INSERT INTO __installations (id, {column}) VALUES ($0, $1) ON CONFLICT(id) DO UPDATE SET {column} = excluded.{column}", id, value);
            }
        }

        public JsonArray TakePushes(string installationId)
        {
            lock (gate)
            {
                var bodies = Rows("SELECT body FROM __pushes WHERE installationId = $0 ORDER BY seq", installationId).Select(r => JsonNode.Parse((string)r[0])).ToArray();
                Exec("DELETE FROM __pushes WHERE installationId = $0", installationId);
                return new JsonArray(bodies);
            }
        }

        // The hub's template send to tag uid:{UserId}.
        void QueuePushes(JsonObject item)
        {
            string Text(string name) => Get(item, name)?.ToString();
            var title = string.IsNullOrEmpty(Text("NotificationMessageTitle")) ? Text("NotificationSentByUserName") : Text("NotificationMessageTitle");
            var tag = "uid:" + Text("UserId");
            foreach (var r in Rows("SELECT id, tags, template FROM __installations WHERE template IS NOT NULL AND tags IS NOT NULL"))
            {
                if (!JsonNode.Parse((string)r[1]).AsArray().Any(t => (string)t == tag))
                {
                    continue;
                }
                // A real notification hub substitutes any $(name) expression in a template from
                // the properties it is sent. This stub replaces only these four fixed names, and
                // any other expression stays in the body as written.
                var body = ((string)r[2])
                    .Replace("$(messageTitle)", BackendServer.Escape(title))
                    .Replace("$(messageData)", BackendServer.Escape(Text("NotificationText")))
                    .Replace("$(conversationId)", BackendServer.Escape(Text("NotificationConversationId")))
                    .Replace("$(messageId)", BackendServer.Escape(Text("NotificationMessageId")));
                Exec("INSERT INTO __pushes (installationId, body) VALUES ($0, $1)", r[0], body);
            }
        }

        JsonObject Find(string table, string id)
        {
            return Rows($"SELECT * FROM {Table(table)} WHERE id = $0", id).Select(Row).FirstOrDefault();
        }

        static JsonObject Row(object[] r)
        {
            var row = new JsonObject { ["id"] = (string)r[0] };
            foreach (var (name, value) in JsonNode.Parse((string)r[5]).AsObject().ToList())
            {
                row[name] = value?.DeepClone();
            }
            row["version"] = (string)r[1];
            row["createdAt"] = (string)r[2];
            row["updatedAt"] = (string)r[3];
            row["deleted"] = (long)r[4] != 0;
            return row;
        }

        // The row's own data: everything but the system columns.
        static JsonObject Data(JsonObject item)
        {
            var data = new JsonObject();
            foreach (var (name, value) in item)
            {
                if (!SystemColumns.Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    data[name] = value?.DeepClone();
                }
            }
            return data;
        }

        static JsonNode Get(JsonObject item, string name)
        {
            return item.FirstOrDefault(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
        }

        static bool Flag(JsonObject item, string name)
        {
            return Get(item, name) is JsonValue v && v.TryGetValue<bool>(out var b) && b;
        }

        static string NewVersion() => Guid.NewGuid().ToString("N");

        // updatedAt: strictly increasing over the whole server, fixed width so text order = time order.
        string Next()
        {
            last = Math.Max(DateTime.UtcNow.Ticks, last + 1);
            Exec("INSERT INTO __meta (key, value) VALUES ('last', $0) ON CONFLICT(key) DO UPDATE SET value = excluded.value", last.ToString());
            return Stamp(last);
        }

        static string Stamp(long ticks) => new DateTime(ticks, DateTimeKind.Utc).ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'");

        string Table(string table)
        {
            var name = "\"t_" + table.Replace("\"", "\"\"") + "\"";
            if (created.Add(table))
            {
                Exec($"CREATE TABLE IF NOT EXISTS {name} (id TEXT PRIMARY KEY, version TEXT, createdAt TEXT, updatedAt TEXT, deleted INTEGER, json TEXT)");
            }
            return name;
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

        SqliteCommand Command(string sql, object[] args)
        {
            var cmd = db.CreateCommand();
            cmd.CommandText = sql;
            for (var i = 0; i < args.Length; i++)
            {
                cmd.Parameters.AddWithValue("$" + i, args[i] ?? DBNull.Value);
            }
            return cmd;
        }
    }
}
