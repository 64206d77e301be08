/*
 * Holds a driver property's current value and its allowed choices. A proposed value counts as a
 * change only when it is non-null, differs from the current value and matches one choice.
 */
namespace FennoRio.TcpTweaker;

// Driver advanced-property state.
public sealed record DriverChoice(string Value, string Label)
{
    public override string ToString() => $"{Value} ({Label})";
}

public sealed record DriverPropertyState(string Current, IReadOnlyList<DriverChoice> Choices)
{
    public bool CanEdit => Choices.Count > 0;
    public bool IsChange(string? value) => value != null && value != Current &&
                                           Choices.Any(c => c.Value == value);
}
