// Stand-in for the maker's B3.Common.OtherExtensions library (not served by any registry here).
using System.Text.Json;
using System.Text.RegularExpressions;
using Humanizer;

namespace B3.Common.OtherExtensions;

public static class StringFunctions
{
    public static bool IsNullOrEmpty(this string? value) => string.IsNullOrEmpty(value);

    public static string EnsureLastSlash(this string value) => value.EndsWith('/') ? value : value + "/";

    public static string ToJson(this object? value) => JsonSerializer.Serialize(value);

    /// <summary>
    /// Humanizes the text between characters such as &amp; / # (which Humanize drops) and keeps
    /// those characters where they stand: "JobSites/Areas" gives "Job Sites/Areas".
    /// </summary>
    public static string HumanizeAndPreserveSpecialCharacters(this string value, LetterCasing casing)
    {
        var parts = Regex.Split(value, @"([^\p{L}\p{N}\s_-])");
        return string.Concat(parts.Select(part => part.Any(char.IsLetterOrDigit) ? part.Humanize(casing) : part));
    }
}
