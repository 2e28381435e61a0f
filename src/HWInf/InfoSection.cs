using System.Collections.Generic;
using System.Linq;

namespace HWInf;

/// <summary>
/// One category of the inventory: name/value pairs under group headings, or a grid with its own columns.
/// </summary>
internal sealed class InfoSection
{
    public string Name { get; set; } = "";
    public string Title { get; set; } = "";
    public bool KeyValue { get; set; } = true;
    /// <summary>
    /// These suit name/value sections; a grid section replaces them with its own column names.
    /// </summary>
    public string[] Columns { get; set; } = { "Name", "Value" };
    public string Empty { get; set; } = "Nothing reported.";
    public List<InfoRow> Rows { get; } = new();

    /// <summary>A second part shown under its own heading, or null.</summary>
    public InfoSection? Extra { get; set; }

    /// <summary>The value rows, group headings left out.</summary>
    public int Count => Rows.Count(r => r.Kind != RowKind.Header);

    /// <summary>
    /// Only the value goes through Reported; a blank name is kept as given.
    /// </summary>
    public void Add(string name, string? value) => Rows.Add(InfoRow.Kv(name, InfoRow.Reported(value)));

    public void AddIf(bool condition, string name, string? value)
    {
        if (condition)
        {
            Add(name, value);
        }
    }

    public void Group(string title) => Rows.Add(InfoRow.Group(title));

    public void Row(params string?[] cells) => Rows.Add(InfoRow.Cells(cells));
}
