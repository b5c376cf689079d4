namespace Jallalio.CarWars.Cards;

/// <summary>
/// An identifier such as "Set.PascalName"; None is the unknown one.
/// </summary>
public readonly record struct Id<T>(string Value) : IComparable<Id<T>>, IComparable
{
    public static Id<T> None { get; } = new("None.Unknown");

    public int CompareTo(Id<T> other) => string.Compare(Value, other.Value, StringComparison.OrdinalIgnoreCase);

    int IComparable.CompareTo(object? other) => other is Id<T> id ? CompareTo(id) : 1;

    public override string ToString() => Value;
}
