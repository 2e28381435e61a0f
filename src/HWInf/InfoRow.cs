using System.Linq;

namespace HWInf;

/// <summary>
/// One row of a section: a name/value pair, a grid row or a group heading.
/// </summary>
internal sealed class InfoRow
{
    /// <summary>
    /// Set only by Kv. It makes Flat print "name: value"; rows from Cells keep it false and join
    /// every cell.
    /// </summary>
    private bool _pair;

    public RowKind Kind { get; set; }
    /// <summary>
    /// Never null, so Cell on a row with no values gives "" instead of throwing.
    /// </summary>
    public string[] Values { get; private set; } = new string[0];

    /// <summary>The used percentage of a volume, for the report's bars.</summary>
    public double? Metric { get; set; }

    /// <summary>A cell's text. "" past the last cell.</summary>
    public string Cell(int i) => i >= 0 && i < Values.Length ? Values[i] : "";

    /// <summary>The row as one line of text, grid cells joined as the text dump joins the column names.</summary>
    public string Flat()
    {
        if (Kind == RowKind.Header)
        {
            return "--- " + Cell(0) + " ---";
        }
        // Kv("Manufacturer", "Fabrikam") gives "Manufacturer: Fabrikam"; Cells("D:", "Data") gives
        // "D:  |  Data".
        return _pair ? Cell(0) + ": " + Cell(1) : string.Join("  |  ", Values);
    }

    public static InfoRow Kv(string name, string value) => new() { Values = new[] { name, value }, _pair = true };

    public static InfoRow Group(string title) => new() { Kind = RowKind.Header, Values = new[] { title } };

    /// <summary>
    /// Every grid cell goes through Reported. Kv does not, so a pair's value is mapped by its
    /// caller.
    /// </summary>
    public static InfoRow Cells(params string?[] values) => new() { Values = values.Select(Reported).ToArray() };

    /// <summary>A value the reader could not find (null or blank) reads "not reported".</summary>
    internal static string Reported(string? value) => string.IsNullOrWhiteSpace(value) ? "not reported" : value!;
}
