// Stand-in for the maker's B3.CRUD.DataAccess library (not served by any registry here): the
// data-list query and write interfaces the components call, and one in-memory store for both.
using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace B3.CRUD.DataAccess;

public record DataListItemKey(string DataStoreName, string DataListName, Guid ID);

public interface IDataListQuery
{
    /// <summary>
    /// Runs a query of the form
    /// <c>-select count(*) -from &lt;list&gt; -where &lt;field&gt; = '&lt;value&gt;' [and ...]</c>.
    /// </summary>
    Task<T> GetScalar<T>(string dataStoreName, string query);

    Task<IDictionary<string, object>?> GetDataList(DataListItemKey key);

    Task<IDictionary<string, object>?> GetFirstOneByFieldValue(string dataStoreName, string dataListName, string fieldName, string value);

    Task<IReadOnlyList<IDictionary<string, object>>> GetAllByFieldValue(string dataStoreName, string dataListName, string fieldName, string value);
}

public interface IDataListWrite
{
    Task Upsert(DataListItemKey key, IDictionary<string, object> fields);
}

/// <summary>
/// Items keyed by data store, data list and id; each holds its fields plus "_id". Reads hand out
/// copies.
/// </summary>
public class InMemoryDataListStore : IDataListQuery, IDataListWrite
{
    private static readonly Regex CountQuery = new(
        @"^\s*-select\s+count\(\*\)\s+-from\s+(?<list>\w+)(?:\s+-where\s+(?:(?<field>\w+)\s*=\s*'(?<value>(?:[^']|'')*)'(?:\s+and\s+|\s*$))+)?\s*$",
        RegexOptions.IgnoreCase);

    private readonly ConcurrentDictionary<DataListItemKey, Dictionary<string, object>> _items = new();

    public Task Upsert(DataListItemKey key, IDictionary<string, object> fields)
    {
        _items.AddOrUpdate(key,
            _ => new Dictionary<string, object>(fields) { ["_id"] = key.ID.ToString() },
            (_, existing) =>
            {
                var merged = new Dictionary<string, object>(existing);
                foreach (var field in fields)
                {
                    merged[field.Key] = field.Value;
                }
                return merged;
            });
        return Task.CompletedTask;
    }

    public Task<IDictionary<string, object>?> GetDataList(DataListItemKey key)
    {
        return Task.FromResult<IDictionary<string, object>?>(_items.TryGetValue(key, out var item) ? Copy(item) : null);
    }

    public async Task<IDictionary<string, object>?> GetFirstOneByFieldValue(string dataStoreName, string dataListName, string fieldName, string value)
    {
        return (await GetAllByFieldValue(dataStoreName, dataListName, fieldName, value)).FirstOrDefault();
    }

    public Task<IReadOnlyList<IDictionary<string, object>>> GetAllByFieldValue(string dataStoreName, string dataListName, string fieldName, string value)
    {
        IReadOnlyList<IDictionary<string, object>> found = Where(dataStoreName, dataListName, new[] { (fieldName, value) }).Select(Copy).ToList();
        return Task.FromResult(found);
    }

    public Task<T> GetScalar<T>(string dataStoreName, string query)
    {
        var match = CountQuery.Match(query);
        if (!match.Success)
        {
            throw new NotSupportedException($"Unsupported query: {query}");
        }

        var conditions = match.Groups["field"].Captures
            .Zip(match.Groups["value"].Captures, (field, value) => (field.Value, value.Value.Replace("''", "'")));
        var count = Where(dataStoreName, match.Groups["list"].Value, conditions).Count();

        return Task.FromResult((T)Convert.ChangeType(count, typeof(T)));
    }

    private IEnumerable<Dictionary<string, object>> Where(string dataStoreName, string dataListName, IEnumerable<(string Field, string Value)> conditions)
    {
        return _items
            .Where(q => q.Key.DataStoreName == dataStoreName && q.Key.DataListName == dataListName)
            .Select(q => q.Value)
            .Where(item => conditions.All(c => item.TryGetValue(c.Field, out var v) && v?.ToString() == c.Value));
    }

    private static IDictionary<string, object> Copy(Dictionary<string, object> item) => new Dictionary<string, object>(item);
}
