namespace HWInf;

/// <summary>
/// One summary tile: a short label over its value.
/// </summary>
internal sealed class InfoTile
{
    /// <summary>
    /// Neither argument is checked, so a null is kept as given.
    /// </summary>
    public InfoTile(string label, string value)
    {
        Label = label;
        Value = value;
    }

    public string Label { get; }
    public string Value { get; }
}
