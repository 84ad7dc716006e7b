// Stand-in for the maker's B3.Data.Core.Dictionaries library (not served by any registry here).
namespace B3.Data.Core.Dictionaries;

public static class SafeDictionaryValues
{
    /// <summary>
    /// The value under key as text, or null when the dictionary or the key is missing.
    /// </summary>
    public static string? GetSafeStringValue(this IDictionary<string, object>? dictionary, string key)
    {
        return dictionary != null && dictionary.TryGetValue(key, out var value) ? value?.ToString() : null;
    }
}
