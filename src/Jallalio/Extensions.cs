/*
 * Extension helpers for fluent piping, null conversions, string shaping, sequence checks, weighted
 * and shuffled random picks, and enum texts. Each random draw locks the one Random shared through
 * Static<Random>. Wrap joins its lines with Env.NewLine, a bare "\n".
 */
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Jallalio;

/// <summary>
/// Small extensions shared by the commands. Enum texts come from one <see cref="DisplayAttribute"/>
/// per member: Description is the display value, Name the name value and ShortName the key value.
/// </summary>
public static class Extensions
{
    /// <summary>
    /// Passes the value to func and returns its result, so a call chain can continue through any
    /// function.
    /// </summary>
    public static R X<T, R>(this T value, Func<T, R> func) => func(value);

    public static IEnumerable<(int Index, T Value)> Indexed<T>(this IEnumerable<T> source) => source.Select((o, i) => (i, o));

    /// <summary>
    /// For an int, 0 becomes null and 5 stays 5.
    /// </summary>
    public static T? NullIfDefault<T>(this T value) where T : struct => EqualityComparer<T>.Default.Equals(value, default) ? null : value;

    public static T? NullIf<T>(this T value, Func<T, bool> predicate) where T : class => predicate(value) ? null : value;

    public static T? NullIfValue<T>(this T value, Func<T, bool> predicate) where T : struct => predicate(value) ? null : value;

    public static string? NullIfWhitespace(this string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

    public static string Prepend(this string value, string? prefix) => prefix + value;

    public static string Append(this string value, string? suffix) => value + suffix;

    public static string? Wrap(this string? value, string prefix, string suffix) => value == null ? null : prefix + value + suffix;

    /// <summary>
    /// Word-wraps each paragraph to the width; a word longer than the width is split.
    /// </summary>
    public static string? Wrap(this string? value, int width)
    {
        if (value == null) return null;
        var lines = new List<string>();
        foreach (string paragraph in value.Replace("\r", "").Split('\n'))
        {
            string line = "";
            // Splitting drops empty entries, so runs of spaces collapse. Each word is cut into
            // pieces of at most width characters, so width 4 turns "abcdefghij" into "abcd",
            // "efgh" and "ij".
            foreach (string word in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries).SelectMany(o => o.Chunk(width).Select(c => new string(c))))
            {
                // A line is flushed only when it already holds text and a space plus the word
                // would pass width: at width 10, "hello" then "world" needs 11, so "world" starts
                // a new line.
                if (line.Length > 0 && line.Length + 1 + word.Length > width)
                {
                    lines.Add(line);
                    line = "";
                }
                line += (line.Length > 0 ? " " : "") + word;
            }
            // An empty paragraph still adds a line, so blank input lines are kept.
            lines.Add(line);
        }
        return string.Join(Env.NewLine, lines);
    }

    /// <summary>
    /// Centres the text in the width.
    /// </summary>
    public static string Pad(this string value, int width) => value.PadLeft((width + value.Length) / 2).PadRight(width);

    public static string RemoveAny(this string value, IEnumerable<char> chars) => string.Concat(value.Where(o => !chars.Contains(o)));

    public static bool EndsWithAny(this string value, StringComparison comparison, params string[] endings) => endings.Any(o => value.EndsWith(o, comparison));

    /// <summary>
    /// Runs of characters other than ASCII letters and digits become one hyphen, and end hyphens
    /// are trimmed: " Big Car! " gives "Big-Car".
    /// </summary>
    public static string ToKebabForNonAlphaNumeric(this string value) => Regex.Replace(value.Trim(), "[^A-Za-z0-9]+", "-").Trim('-');

    public static string? ToUpperTitle(this string? value) => value == null ? null : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(value);

    public static bool IsEmpty<T>(this IEnumerable<T> source) => !source.Any();

    public static IEnumerable<T> WhereNotNull<T>(this IEnumerable<T?> source) where T : class => source.Where(o => o != null)!;

    public static IEnumerable<T> Shuffle<T>(this IEnumerable<T> source)
    {
        T[] items = source.ToArray();
        // The shuffle works on a copied array, so the source keeps its order. Do needs a result,
        // so the lambda returns 0.
        Static<Random>.Do(r => { r.Shuffle(items); return 0; });
        return items;
    }

    /// <summary>
    /// A random element, each as likely as its weight (1 when no weight is given); null when the
    /// source is empty or no weight is positive.
    /// </summary>
    public static T? RandomElementByWeight<T>(this IEnumerable<T> source, Func<T, double>? weight = null) where T : class
    {
        var items = source.Select(o => (Item: o, Weight: Math.Max(weight?.Invoke(o) ?? 1, 0))).Where(o => o.Weight > 0).ToArray();
        // pick falls in [0, total), and each weight is subtracted until pick lands inside one:
        // with weights 1 and 3 and a pick of 2.5, the first is skipped, pick becomes 1.5, and the
        // second is returned.
        double pick = Static<Random>.Do(r => r.NextDouble()) * items.Sum(o => o.Weight);
        foreach (var (item, w) in items)
        {
            if (pick < w) return item;
            pick -= w;
        }
        // Reached on empty items, giving null, or when rounding leaves pick past the last weight.
        return items.LastOrDefault().Item;
    }

    public static bool IsBetween(this int value, int min, int max) => value >= min && value <= max;

    public static int Bound(this int value, int min, int max) => MathUtility.Bound(value, min, max);

    private static DisplayAttribute? Display(Enum value) =>
        value.GetType().GetField(value.ToString())?.GetCustomAttribute<DisplayAttribute>();

    /// <summary>
    /// The field is found by ToString, so a combined flags value or an undefined number has no
    /// attribute and falls back to ToString.
    /// </summary>
    public static string? ToDisplayValue(this Enum? value) => value == null ? null : Display(value)?.Description ?? Display(value)?.Name ?? value.ToString();

    public static string? ToNameValue(this Enum? value) => value == null ? null : Display(value)?.Name ?? value.ToString();

    public static string? ToKeyValue(this Enum? value) => value == null ? null : Display(value)?.ShortName ?? value.ToString();

    /// <summary>
    /// Clearing the lowest set bit leaves zero only for a single bit: 8 &amp; 7 is 0, but 12 &amp;
    /// 11 is 8.
    /// </summary>
    public static bool IsSingleBit(this Enum value) => Convert.ToInt64(value) is long v && v > 0 && (v & (v - 1)) == 0;
}
