// Stand-in for the Azure Mobile Apps client SDK (Microsoft.Azure.Mobile.Client 4.x): table queries.
// LINQ queries run in-process on the stored rows (filter, order, skip, top, then select); string
// queries are OData filter text of the `prop eq 'value' and ...` form, anything else is refused.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Microsoft.WindowsAzure.MobileServices
{
    /// <summary>
    /// LINQ predicates, orderings and projections are compiled and run in .NET over every stored
    /// row. The SDK instead translates them to OData and then to SQL, and it rejects any expression
    /// it cannot translate with NotSupportedException. Here, any expression that compiles is
    /// accepted and runs as written.
    /// </summary>
    public interface IMobileServiceTableQuery<T>
    {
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

    public interface IQueryResultEnumerable<out T> : IEnumerable<T>
    {
        long TotalCount { get; }
    }

    internal sealed class QueryResultList<T> : List<T>, IQueryResultEnumerable<T>
    {
        public QueryResultList(IEnumerable<T> items, long totalCount)
            : base(items)
        {
            TotalCount = totalCount;
        }

        public long TotalCount { get; }
    }

    // What pull and purge need from a query: a test on a stored/served row.
    internal interface IRowFilter
    {
        bool HasFilter { get; }
        bool Matches(JObject row);
    }

    internal sealed class TableQuery<S, T> : IMobileServiceTableQuery<T>, IRowFilter
    {
        readonly Sync.MobileServiceSyncTable<S> table;
        readonly Func<S, T> projection;
        List<Func<S, bool>> filters = new List<Func<S, bool>>();
        List<(Func<S, object> Key, bool Descending)> orders = new List<(Func<S, object>, bool)>();
        int skip;
        int? take;
        bool includeTotalCount;

        public TableQuery(Sync.MobileServiceSyncTable<S> table, Func<S, T> projection)
        {
            this.table = table;
            this.projection = projection;
        }

        public bool HasFilter => filters.Count > 0;

        public bool Matches(JObject row)
        {
            var item = row.ToObject<S>(table.Client.Serializer);
            return filters.All(f => Test(f, item));
        }

        public IMobileServiceTableQuery<T> Where(Expression<Func<T, bool>> predicate)
        {
            var p = predicate.Compile();
            return Copy(q => q.filters.Add(s => p(projection(s))));
        }

        public IMobileServiceTableQuery<U> Select<U>(Expression<Func<T, U>> selector)
        {
            var f = selector.Compile();
            var p = projection;
            return new TableQuery<S, U>(table, s => f(p(s)))
            {
                filters = new List<Func<S, bool>>(filters),
                orders = new List<(Func<S, object>, bool)>(orders),
                skip = skip,
                take = take,
                includeTotalCount = includeTotalCount,
            };
        }

        public IMobileServiceTableQuery<T> OrderBy<TKey>(Expression<Func<T, TKey>> keySelector) => Order(keySelector, false, true);
        public IMobileServiceTableQuery<T> OrderByDescending<TKey>(Expression<Func<T, TKey>> keySelector) => Order(keySelector, true, true);
        public IMobileServiceTableQuery<T> ThenBy<TKey>(Expression<Func<T, TKey>> keySelector) => Order(keySelector, false, false);
        public IMobileServiceTableQuery<T> ThenByDescending<TKey>(Expression<Func<T, TKey>> keySelector) => Order(keySelector, true, false);
        public IMobileServiceTableQuery<T> Skip(int count) => Copy(q => q.skip += count);
        public IMobileServiceTableQuery<T> Take(int count) => Copy(q => q.take = q.take == null ? count : Math.Min(q.take.Value, count));
        public IMobileServiceTableQuery<T> IncludeTotalCount() => Copy(q => q.includeTotalCount = true);

        public async Task<IEnumerable<T>> ToEnumerableAsync() => await ToListAsync().ConfigureAwait(false);

        // OData order: filter, order, skip, top, select; whatever order the calls came in.
        public async Task<List<T>> ToListAsync()
        {
            var rows = await table.Context.ReadAsync(table.TableName).ConfigureAwait(false);
            var items = rows.Select(r => r.ToObject<S>(table.Client.Serializer)).Where(s => filters.All(f => Test(f, s))).ToList();
            IEnumerable<S> result = items;
            if (orders.Count > 0)
            {
                var ordered = orders[0].Descending
                    ? items.OrderByDescending(s => Key(orders[0].Key, s), Comparer<object>.Default)
                    : items.OrderBy(s => Key(orders[0].Key, s), Comparer<object>.Default);
                foreach (var (key, descending) in orders.Skip(1))
                {
                    ordered = descending
                        ? ordered.ThenByDescending(s => Key(key, s), Comparer<object>.Default)
                        : ordered.ThenBy(s => Key(key, s), Comparer<object>.Default);
                }
                result = ordered;
            }
            result = result.Skip(skip);
            if (take != null)
            {
                result = result.Take(take.Value);
            }
            return new QueryResultList<T>(result.Select(projection).ToList(), includeTotalCount ? items.Count : -1);
        }

        IMobileServiceTableQuery<T> Order<TKey>(Expression<Func<T, TKey>> keySelector, bool descending, bool first)
        {
            var k = keySelector.Compile();
            return Copy(q =>
            {
                if (first)
                {
                    q.orders.Clear();
                }
                q.orders.Add((s => k(projection(s)), descending));
            });
        }

        TableQuery<S, T> Copy(Action<TableQuery<S, T>> change)
        {
            var q = (TableQuery<S, T>)MemberwiseClone();
            q.filters = new List<Func<S, bool>>(filters);
            q.orders = new List<(Func<S, object>, bool)>(orders);
            change(q);
            return q;
        }

        // A predicate that trips over a null member (x.UserEmail.ToLower()) is "no match".
        static bool Test(Func<S, bool> f, S item)
        {
            try
            {
                return f(item);
            }
            catch (NullReferenceException)
            {
                return false;
            }
        }

        static object Key(Func<S, object> key, S item)
        {
            try
            {
                return key(item);
            }
            catch (NullReferenceException)
            {
                return null;
            }
        }
    }

    // OData filter text: `prop eq literal` clauses joined by `and`, groups of them joined by `or`
    // (optionally after `$filter=`).
    internal sealed class ODataFilter : IRowFilter
    {
        /// <summary>
        /// Only `eq` clauses joined by `and`/`or` are accepted, and values are compared as
        /// invariant-culture strings. The SDK accepts full OData query text, including other
        /// operators, functions, parentheses and $orderby or $top. This stub refuses all of that
        /// with ArgumentException.
        /// </summary>
        static readonly Regex Clause = new Regex(@"\G\s*([A-Za-z_]\w*)\s+eq\s+('(?:[^']|'')*'|null|true|false|-?\d+(?:\.\d+)?)\s*(?:(and|or)\s+(?=\S)|$)", RegexOptions.IgnoreCase);
        readonly List<List<(string Name, string Value)>> groups = new List<List<(string, string)>> { new List<(string, string)>() };

        public ODataFilter(string query)
        {
            var text = (query ?? "").Trim();
            if (text.StartsWith("$filter=", StringComparison.OrdinalIgnoreCase))
            {
                text = text.Substring(8);
            }
            var pos = 0;
            while (pos < text.Length)
            {
                var m = Clause.Match(text, pos);
                if (!m.Success)
                {
                    throw new ArgumentException($"Unrecognized query parameter or filter: '{query}'.", nameof(query));
                }
                var v = m.Groups[2].Value;
                groups[groups.Count - 1].Add((m.Groups[1].Value, v.StartsWith("'") ? v.Substring(1, v.Length - 2).Replace("''", "'") : v.ToLowerInvariant() == "null" ? null : v.ToLowerInvariant()));
                pos = m.Index + m.Length;
                if (m.Groups[3].Value.Equals("or", StringComparison.OrdinalIgnoreCase))
                {
                    groups.Add(new List<(string, string)>());
                }
            }
        }

        public bool HasFilter => groups[0].Count > 0;

        public bool Matches(JObject row) => groups.Any(g => Matches(row, g));

        static bool Matches(JObject row, List<(string Name, string Value)> clauses)
        {
            foreach (var (name, value) in clauses)
            {
                var token = row.GetValue(name, StringComparison.OrdinalIgnoreCase) as JValue;
                var text = token == null || token.Value == null ? null
                    : token.Type == JTokenType.Boolean ? token.ToString().ToLowerInvariant()
                    : Convert.ToString(token.Value, CultureInfo.InvariantCulture);
                if (text != value)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
