using System.Security.Cryptography;
using System.Text;

namespace Jallalio;

public static class Env
{
    public const string NewLine = "\n";
}

public static class MathUtility
{
    public static int Bound(int value, int min, int max) => Math.Min(Math.Max(value, min), max);

    /// <summary>
    /// Items per row so that rows are as even as possible: 7 items at 3 a row give rows of 3, 2, 2
    /// rather than 3, 3, 1.
    /// </summary>
    public static int BalancedChunkSize(int count, int maxPerRow)
    {
        maxPerRow = Math.Max(maxPerRow, 1);
        if (count <= 0) return maxPerRow;
        int rows = (count + maxPerRow - 1) / maxPerRow;
        return (count + rows - 1) / rows;
    }
}

/// <summary>
/// One shared instance of T, used under a lock.
/// </summary>
public static class Static<T> where T : new()
{
    private static readonly object Gate = new();
    private static T instance = new();

    public static void Init(Func<T> create)
    {
        lock (Gate) instance = create();
    }

    public static R Do<R>(Func<T, R> func)
    {
        lock (Gate) return func(instance);
    }
}

public static class Safe
{
    public static T? Invoke<T>(Func<T> func)
    {
        try { return func(); }
        catch { return default; }
    }
}

public static class StringUtility
{
    public static byte[] ToMD5Hash(string value) => MD5.HashData(Encoding.UTF8.GetBytes(value));

    public static int ToMD5HashInt32(string value) => BitConverter.ToInt32(ToMD5Hash(value));
}

public static class ColorUtility
{
    public static string To6(Color color) => color.ToHex()[..6];
}

public static class RedactedUtility
{
    /// <summary>
    /// The value of this build: it is the full one, so the first argument is returned.
    /// </summary>
    public static T IfRedacted<T>(T value, T redactedValue) => value;
}

public record Counter<T>(T Value, int Count);

public static class Probability
{
    /// <summary>
    /// Every combination of n items, by position, so repeated items give repeated combinations.
    /// </summary>
    public static IEnumerable<T[]> SampleSpace<T>(IEnumerable<T> items, int n)
    {
        T[] all = items.ToArray();
        IEnumerable<T[]> From(int start, int left) => left == 0
            ? [[]]
            : Enumerable.Range(start, Math.Max(all.Length - start - left + 1, 0))
                        .SelectMany(i => From(i + 1, left - 1).Select(rest => rest.Prepend(all[i]).ToArray()));
        return From(0, n);
    }

    public static Probability<T> CreateProbability<T>(IEnumerable<T> values, bool withRepetition) => new(values.ToArray(), withRepetition);
}

/// <summary>
/// Ordered n-tuples of the values: with repetition every value may recur (values^n tuples),
/// without it each value is used once per tuple.
/// </summary>
public class Probability<T>(T[] values, bool withRepetition)
{
    public IEnumerable<T[]> SampleSpace(int n) => Tuples(n, []);

    private IEnumerable<T[]> Tuples(int n, int[] used) => n == 0
        ? [used.Select(i => values[i]).ToArray()]
        : Enumerable.Range(0, values.Length)
                    .Where(i => withRepetition || !used.Contains(i))
                    .SelectMany(i => Tuples(n - 1, [.. used, i]));
}
