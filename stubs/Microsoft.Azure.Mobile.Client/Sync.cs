// Stand-in for the Azure Mobile Apps client SDK (Microsoft.Azure.Mobile.Client 4.x): offline sync.
// Sync tables write to the local store and queue operations (collapsed per item); the context pushes
// them to stubs/Backend with If-Match versions, pulls changed rows per queryId token, and purges.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Microsoft.WindowsAzure.MobileServices.Sync
{
    /// <summary>
    /// This interface has no members here, while the SDK's version declares the store's lookup,
    /// read, upsert and delete operations.
    /// </summary>
    public interface IMobileServiceLocalStore
    {
    }

    public interface IMobileServiceSyncContext
    {
        IMobileServiceLocalStore Store { get; }
        bool IsInitialized { get; }
        long PendingOperations { get; }
        Task InitializeAsync(IMobileServiceLocalStore store);
        Task PushAsync(CancellationToken cancellationToken = default);
    }

    public interface IMobileServiceSyncTable
    {
        string TableName { get; }
        MobileServiceClient MobileServiceClient { get; }
        Task PullAsync(string queryId, string query, IDictionary<string, string> parameters, bool pushOtherTables, CancellationToken cancellationToken, PullOptions pullOptions);
        Task PurgeAsync(string queryId, string query, bool force, CancellationToken cancellationToken);
    }

    public interface IMobileServiceSyncTable<T> : IMobileServiceSyncTable
    {
        Task InsertAsync(T instance);
        Task UpdateAsync(T instance);
        Task DeleteAsync(T instance);
        IMobileServiceTableQuery<T> CreateQuery();
        IMobileServiceTableQuery<T> Where(Expression<Func<T, bool>> predicate);
        IMobileServiceTableQuery<U> Select<U>(Expression<Func<T, U>> selector);
        IMobileServiceTableQuery<T> OrderBy<TKey>(Expression<Func<T, TKey>> keySelector);
        IMobileServiceTableQuery<T> OrderByDescending<TKey>(Expression<Func<T, TKey>> keySelector);
        IMobileServiceTableQuery<T> ThenBy<TKey>(Expression<Func<T, TKey>> keySelector);
        IMobileServiceTableQuery<T> ThenByDescending<TKey>(Expression<Func<T, TKey>> keySelector);
        IMobileServiceTableQuery<T> Skip(int count);
        IMobileServiceTableQuery<T> Take(int count);
        IMobileServiceTableQuery<T> IncludeTotalCount();
        Task<IEnumerable<T>> ToEnumerableAsync();
        Task<List<T>> ToListAsync();
    }

    public enum MobileServiceTableOperationKind
    {
        Insert,
        Update,
        Delete,
    }

    public enum MobileServicePushStatus
    {
        Complete = 0,
        CancelledByNetworkError,
        CancelledByAuthenticationError,
        InternalError,
        CancelledByToken,
        CancelledByOperation,
    }

    public class MobileServicePushCompletionResult
    {
        public MobileServicePushCompletionResult(IList<MobileServiceTableOperationError> errors, MobileServicePushStatus status)
        {
            Errors = new ReadOnlyCollection<MobileServiceTableOperationError>(errors);
            Status = status;
        }

        public ReadOnlyCollection<MobileServiceTableOperationError> Errors { get; }
        public MobileServicePushStatus Status { get; }
    }

    public class MobileServicePushFailedException : Exception
    {
        public MobileServicePushFailedException(MobileServicePushCompletionResult pushResult, Exception innerException)
            : base("Push operation has failed. See the PushResult for details.", innerException)
        {
            PushResult = pushResult;
        }

        public MobileServicePushCompletionResult PushResult { get; }
    }

    public class MobileServiceTableOperationError
    {
        readonly MobileServiceSyncContext context;
        readonly long seq;

        internal MobileServiceTableOperationError(MobileServiceSyncContext context, long seq, string id, MobileServiceTableOperationKind kind, string tableName, JObject item, HttpStatusCode? status, JObject result, string rawResult)
        {
            this.context = context;
            this.seq = seq;
            Id = id;
            OperationKind = kind;
            TableName = tableName;
            Item = item;
            Status = status;
            Result = result;
            RawResult = rawResult;
        }

        public string Id { get; }
        public MobileServiceTableOperationKind OperationKind { get; }
        public string TableName { get; }
        public JObject Item { get; }
        public HttpStatusCode? Status { get; }
        public JObject Result { get; }
        public string RawResult { get; }
        public bool Handled { get; set; }

        // Drops the operation and the local row.
        public async Task CancelAndDiscardItemAsync()
        {
            await context.ResolveAsync(seq, TableName, Id, null, false).ConfigureAwait(false);
            Handled = true;
        }

        // Drops the operation and stores the given item as the local row.
        public async Task CancelAndUpdateItemAsync(JObject item)
        {
            await context.ResolveAsync(seq, TableName, Id, item, false).ConfigureAwait(false);
            Handled = true;
        }

        // Keeps the operation with the given item (and local row), so the next push retries it.
        public async Task UpdateOperationAsync(JObject item)
        {
            await context.ResolveAsync(seq, TableName, Id, item, true).ConfigureAwait(false);
            Handled = true;
        }
    }

    internal sealed class MobileServiceSyncTable<T> : IMobileServiceSyncTable<T>
    {
        public MobileServiceSyncTable(MobileServiceClient client, MobileServiceSyncContext context, string tableName)
        {
            Client = client;
            Context = context;
            TableName = tableName;
        }

        public MobileServiceClient Client { get; }
        public MobileServiceSyncContext Context { get; }
        public string TableName { get; }
        public MobileServiceClient MobileServiceClient => Client;

        public async Task InsertAsync(T instance)
        {
            var id = IdProperty();
            if (string.IsNullOrEmpty(id.ValueProvider.GetValue(instance) as string))
            {
                id.ValueProvider.SetValue(instance, Guid.NewGuid().ToString());
            }
            await Context.WriteAsync(TableName, MobileServiceTableOperationKind.Insert, ToJson(instance)).ConfigureAwait(false);
        }

        public Task UpdateAsync(T instance) => Context.WriteAsync(TableName, MobileServiceTableOperationKind.Update, ToJson(instance));

        public Task DeleteAsync(T instance) => Context.WriteAsync(TableName, MobileServiceTableOperationKind.Delete, ToJson(instance));

        public IMobileServiceTableQuery<T> CreateQuery() => new TableQuery<T, T>(this, x => x);
        public IMobileServiceTableQuery<T> Where(Expression<Func<T, bool>> predicate) => CreateQuery().Where(predicate);
        public IMobileServiceTableQuery<U> Select<U>(Expression<Func<T, U>> selector) => CreateQuery().Select(selector);
        public IMobileServiceTableQuery<T> OrderBy<TKey>(Expression<Func<T, TKey>> keySelector) => CreateQuery().OrderBy(keySelector);
        public IMobileServiceTableQuery<T> OrderByDescending<TKey>(Expression<Func<T, TKey>> keySelector) => CreateQuery().OrderByDescending(keySelector);
        public IMobileServiceTableQuery<T> ThenBy<TKey>(Expression<Func<T, TKey>> keySelector) => CreateQuery().ThenBy(keySelector);
        public IMobileServiceTableQuery<T> ThenByDescending<TKey>(Expression<Func<T, TKey>> keySelector) => CreateQuery().ThenByDescending(keySelector);
        public IMobileServiceTableQuery<T> Skip(int count) => CreateQuery().Skip(count);
        public IMobileServiceTableQuery<T> Take(int count) => CreateQuery().Take(count);
        public IMobileServiceTableQuery<T> IncludeTotalCount() => CreateQuery().IncludeTotalCount();
        public Task<IEnumerable<T>> ToEnumerableAsync() => CreateQuery().ToEnumerableAsync();
        public Task<List<T>> ToListAsync() => CreateQuery().ToListAsync();

        /// <summary>
        /// The parameters and pullOptions arguments are ignored, and the query text is turned into
        /// a local row test. The SDK sends the parameters and filter to the server and pages by
        /// PullOptions.MaxPageSize.
        /// </summary>
        public Task PullAsync(string queryId, string query, IDictionary<string, string> parameters, bool pushOtherTables, CancellationToken cancellationToken, PullOptions pullOptions)
        {
            return Context.PullAsync(TableName, queryId, new ODataFilter(query), pushOtherTables, cancellationToken);
        }

        public Task PurgeAsync(string queryId, string query, bool force, CancellationToken cancellationToken)
        {
            return Context.PurgeAsync(TableName, queryId, new ODataFilter(query), force);
        }

        JObject ToJson(T instance)
        {
            var item = JObject.FromObject(instance, Client.Serializer);
            if (string.IsNullOrEmpty(Json.Id(item)))
            {
                throw new ArgumentException("The item has no id.", nameof(instance));
            }
            return item;
        }

        JsonProperty IdProperty()
        {
            var contract = (JsonObjectContract)Client.Serializer.ContractResolver.ResolveContract(typeof(T));
            return contract.Properties.GetClosestMatchProperty(MobileServiceSystemColumns.Id)
                ?? throw new InvalidOperationException($"{typeof(T).Name} has no id property.");
        }
    }

    public sealed class MobileServiceSyncContext : IMobileServiceSyncContext
    {
        readonly MobileServiceClient client;
        SQLiteStore.MobileServiceSQLiteStore store;

        internal MobileServiceSyncContext(MobileServiceClient client)
        {
            this.client = client;
        }

        public IMobileServiceLocalStore Store => store;

        public bool IsInitialized => store != null;

        public long PendingOperations
        {
            get
            {
                if (store == null)
                {
                    return 0;
                }
                store.Lock.Wait();
                try
                {
                    return store.CountOperations(null);
                }
                finally
                {
                    store.Lock.Release();
                }
            }
        }

        public async Task InitializeAsync(IMobileServiceLocalStore store)
        {
            var s = (SQLiteStore.MobileServiceSQLiteStore)store;
            await s.Lock.WaitAsync().ConfigureAwait(false);
            try
            {
                s.Open();
            }
            finally
            {
                s.Lock.Release();
            }
            this.store = s;
        }

        public Task PushAsync(CancellationToken cancellationToken = default) => PushAsync(null, cancellationToken);

        // Sends the queued operations in order, one at a time under the store lock.
        internal async Task PushAsync(string onlyTable, CancellationToken cancellationToken)
        {
            var s = Ready();
            var errors = new List<MobileServiceTableOperationError>();
            long last = 0;
            while (true)
            {
                await s.Lock.WaitAsync(cancellationToken).ConfigureAwait(false);
                try
                {
                    var op = s.Operations(onlyTable, null, last).FirstOrDefault();
                    if (op == null)
                    {
                        break;
                    }
                    last = op.Seq;
                    HttpResponseMessage response;
                    string raw;
                    try
                    {
                        response = await client.SendAsync(Request(op), cancellationToken).ConfigureAwait(false);
                        raw = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                    }
                    catch (Exception e) when (!cancellationToken.IsCancellationRequested)
                    {
                        throw new MobileServicePushFailedException(new MobileServicePushCompletionResult(new List<MobileServiceTableOperationError>(), MobileServicePushStatus.CancelledByNetworkError), e);
                    }
                    var result = Json.TryObject(raw);
                    if (response.IsSuccessStatusCode || (op.Kind == MobileServiceTableOperationKind.Delete && response.StatusCode == HttpStatusCode.NotFound))
                    {
                        s.DeleteOperation(op.Seq);
                        if (op.Kind != MobileServiceTableOperationKind.Delete && result != null)
                        {
                            s.Put(op.Table, result);
                        }
                    }
                    else
                    {
                        // Failed operations are kept only in this list. The SDK's SQLite store
                        // also records them in its __errors system table.
                        errors.Add(new MobileServiceTableOperationError(this, op.Seq, op.Id, op.Kind, op.Table, op.Item, response.StatusCode, result, raw));
                    }
                }
                finally
                {
                    s.Lock.Release();
                }
            }
            if (errors.Count > 0)
            {
                throw new MobileServicePushFailedException(new MobileServicePushCompletionResult(errors, MobileServicePushStatus.Complete), null);
            }
        }

        HttpRequestMessage Request(SQLiteStore.Operation op)
        {
            var url = client.TableUrl(op.Table);
            var method = HttpMethod.Post;
            if (op.Kind != MobileServiceTableOperationKind.Insert)
            {
                url += "/" + Uri.EscapeDataString(op.Id);
                method = op.Kind == MobileServiceTableOperationKind.Update ? HttpMethod.Patch : HttpMethod.Delete;
            }
            var request = new HttpRequestMessage(method, url);
            if (op.Kind != MobileServiceTableOperationKind.Delete)
            {
                request.Content = new StringContent(op.Item.ToString(Formatting.None), Encoding.UTF8, "application/json");
            }
            var version = (string)op.Item[MobileServiceSystemColumns.Version];
            if (op.Kind != MobileServiceTableOperationKind.Insert && !string.IsNullOrEmpty(version))
            {
                request.Headers.TryAddWithoutValidation("If-Match", "\"" + version + "\"");
            }
            return request;
        }

        // Pushes first when this table has pending operations (with pushOtherTables, all tables then),
        // fetches rows changed since the queryId's token, keeps the matching ones.
        internal async Task PullAsync(string table, string queryId, IRowFilter filter, bool pushOtherTables, CancellationToken cancellationToken)
        {
            var s = Ready();
            var pushTable = pushOtherTables ? null : table;
            string token = null;
            long pending = 0;
            await Locked(() =>
            {
                pending = s.CountOperations(table);
                token = queryId == null ? null : s.GetToken(table, queryId);
            }).ConfigureAwait(false);
            if (pending > 0)
            {
                await PushAsync(pushTable, cancellationToken).ConfigureAwait(false);
            }
            // A single unpaged GET carries only the since token. The SDK sends the filter, an
            // updatedAt ordering and $skip/$top pages to the server. Here, every changed row of
            // the table comes back, and the filter is applied locally to the response.
            var url = client.TableUrl(table) + (token == null ? "" : "?since=" + Uri.EscapeDataString(token));
            var response = await client.SendAsync(new HttpRequestMessage(HttpMethod.Get, url), cancellationToken).ConfigureAwait(false);
            var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw new MobileServiceInvalidOperationException($"The request could not be completed. ({response.StatusCode}) {text}", response);
            }
            var rows = ((JArray)Json.Parse(text)).OfType<JObject>().Where(filter.Matches).ToList();
            await Locked(() =>
            {
                var busy = new HashSet<string>(s.Operations(table, null, 0).Select(o => o.Id));
                var max = token;
                foreach (var row in rows)
                {
                    var updatedAt = (string)row[MobileServiceSystemColumns.UpdatedAt];
                    if (updatedAt != null && (max == null || DateTimeOffset.Parse(updatedAt, CultureInfo.InvariantCulture) > DateTimeOffset.Parse(max, CultureInfo.InvariantCulture)))
                    {
                        max = updatedAt;
                    }
                    var id = Json.Id(row);
                    if (id == null || busy.Contains(id))
                    {
                        continue;
                    }
                    if ((bool?)row[MobileServiceSystemColumns.Deleted] == true)
                    {
                        s.Remove(table, id);
                    }
                    else
                    {
                        s.Put(table, row);
                    }
                }
                if (queryId != null && max != token)
                {
                    s.SetToken(table, queryId, max);
                }
            }).ConfigureAwait(false);
        }

        // As the vendor's: a table with pending operations is purged only when forced without a filter.
        internal Task PurgeAsync(string table, string queryId, IRowFilter filter, bool force)
        {
            var s = Ready();
            return Locked(() =>
            {
                if (s.CountOperations(table) > 0)
                {
                    if (!force || filter.HasFilter)
                    {
                        throw new InvalidOperationException("The table cannot be purged because it has pending operations.");
                    }
                    s.DeleteOperations(table);
                }
                if (queryId != null)
                {
                    s.SetToken(table, queryId, null);
                }
                foreach (var row in s.All(table).Where(filter.Matches))
                {
                    s.Remove(table, Json.Id(row));
                }
            });
        }

        // Local write plus queued operation, collapsed per item.
        internal Task WriteAsync(string table, MobileServiceTableOperationKind kind, JObject item)
        {
            var s = Ready();
            return Locked(() =>
            {
                var id = Json.Id(item);
                var old = s.Operations(table, id, 0).FirstOrDefault();
                if (old == null)
                {
                    if (kind == MobileServiceTableOperationKind.Insert && s.Get(table, id) != null)
                    {
                        throw new InvalidOperationException($"An item with id '{id}' already exists in table '{table}'.");
                    }
                    s.AddOperation(table, id, kind, item);
                }
                else if (old.Kind == MobileServiceTableOperationKind.Delete || kind == MobileServiceTableOperationKind.Insert)
                {
                    throw new InvalidOperationException($"An {old.Kind.ToString().ToLowerInvariant()} operation on item '{id}' is already in the queue.");
                }
                else if (old.Kind == MobileServiceTableOperationKind.Insert && kind == MobileServiceTableOperationKind.Delete)
                {
                    s.DeleteOperation(old.Seq);
                }
                else
                {
                    s.UpdateOperation(old.Seq, old.Kind == MobileServiceTableOperationKind.Insert ? old.Kind : kind, item);
                }
                if (kind == MobileServiceTableOperationKind.Delete)
                {
                    s.Remove(table, id);
                }
                else
                {
                    s.Put(table, item);
                }
            });
        }

        internal async Task<List<JObject>> ReadAsync(string table)
        {
            var s = Ready();
            List<JObject> rows = null;
            await Locked(() => rows = s.All(table)).ConfigureAwait(false);
            return rows;
        }

        // Error resolution: keep = update the operation's item, else drop the operation;
        // item = new local row (null: delete the local row).
        internal Task ResolveAsync(long seq, string table, string id, JObject item, bool keep)
        {
            var s = Ready();
            return Locked(() =>
            {
                var op = s.Operations(table, id, 0).FirstOrDefault(o => o.Seq == seq);
                if (keep)
                {
                    if (op == null)
                    {
                        throw new InvalidOperationException("The operation has been removed from the queue.");
                    }
                    s.UpdateOperation(seq, op.Kind, item);
                    if (op.Kind == MobileServiceTableOperationKind.Delete)
                    {
                        return;
                    }
                }
                else if (op != null)
                {
                    s.DeleteOperation(seq);
                }
                if (item == null)
                {
                    s.Remove(table, id);
                }
                else
                {
                    s.Put(table, item);
                }
            });
        }

        async Task Locked(Action action)
        {
            await store.Lock.WaitAsync().ConfigureAwait(false);
            try
            {
                action();
            }
            finally
            {
                store.Lock.Release();
            }
        }

        SQLiteStore.MobileServiceSQLiteStore Ready()
        {
            return store ?? throw new InvalidOperationException("SyncContext is not yet initialized.");
        }
    }
}

namespace Microsoft.WindowsAzure.MobileServices
{
    using Microsoft.WindowsAzure.MobileServices.Sync;

    // The vendor's pull/purge extensions take <T, U>; one type argument here also serves the
    // app's PullAsync<T>(queryId, query) calls. PurgeAsync(queryId, query) is added for the app.
    public static class MobileServiceSyncTableExtensions
    {
        public static Task PullAsync<U>(this IMobileServiceSyncTable table, string queryId, IMobileServiceTableQuery<U> query, PullOptions pullOptions = null)
        {
            return PullAsync(table, queryId, query, true, CancellationToken.None, pullOptions);
        }

        public static Task PullAsync<U>(this IMobileServiceSyncTable table, string queryId, IMobileServiceTableQuery<U> query, bool pushOtherTables, CancellationToken cancellationToken, PullOptions pullOptions = null)
        {
            return Context(table).PullAsync(table.TableName, queryId, (IRowFilter)query, pushOtherTables, cancellationToken);
        }

        public static Task PullAsync(this IMobileServiceSyncTable table, string queryId, string query, CancellationToken cancellationToken = default)
        {
            return table.PullAsync(queryId, query, null, true, cancellationToken, null);
        }

        public static Task PurgeAsync<U>(this IMobileServiceSyncTable table, IMobileServiceTableQuery<U> query)
        {
            return PurgeAsync(table, null, query, false, CancellationToken.None);
        }

        public static Task PurgeAsync<U>(this IMobileServiceSyncTable table, string queryId, IMobileServiceTableQuery<U> query, CancellationToken cancellationToken = default)
        {
            return PurgeAsync(table, queryId, query, false, cancellationToken);
        }

        public static Task PurgeAsync<U>(this IMobileServiceSyncTable table, string queryId, IMobileServiceTableQuery<U> query, bool force, CancellationToken cancellationToken)
        {
            return Context(table).PurgeAsync(table.TableName, queryId, (IRowFilter)query, force);
        }

        static MobileServiceSyncContext Context(IMobileServiceSyncTable table)
        {
            return (MobileServiceSyncContext)table.MobileServiceClient.SyncContext;
        }
    }
}
