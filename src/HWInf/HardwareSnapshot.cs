using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace HWInf;

/// <summary>
/// One scan of the machine - the sections, the summary tiles and the queries that failed.
/// </summary>
internal sealed class HardwareSnapshot
{
    public List<InfoSection> Sections { get; } = new();
    public List<InfoTile> Tiles { get; set; } = new();
    public List<string> Problems { get; } = new();

    public string Vendor { get; set; } = "";
    public string Model { get; set; } = "";
    public string Serial { get; set; } = "";
    public string Chassis { get; set; } = "";
    public string OsName { get; set; } = "";
    public bool Elevated { get; set; }
    public TimeSpan Duration { get; set; }
    /// <summary>
    /// Fixed once, when the object is constructed.
    /// </summary>
    public DateTime Taken { get; } = DateTime.Now;

    /// <summary>Vendor and model as one title. The computer name when the reader found neither.</summary>
    public string MachineTitle
    {
        get
        {
            // Trimming each part and then the whole drops the joining space when one part is
            // blank: " Dell " and "" give "Dell". Two blanks give "" and fall back below.
            var title = (Vendor.Trim() + " " + Model.Trim()).Trim();
            return title.Length > 0 ? title : Environment.MachineName;
        }
    }

    /// <summary>The machine title made safe for a file name, words joined by '_'.</summary>
    public string FileStem
        => string.Join("_", MachineTitle.Split(Path.GetInvalidFileNameChars().Concat(new[] { ' ' }).ToArray(), StringSplitOptions.RemoveEmptyEntries));
}
