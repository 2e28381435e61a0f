/*
 * Turns a hardware snapshot into one HTML string. Build appends, in order, the head with the
 * inline stylesheet, the header line, the summary tiles, a contents bar, one card per section, the
 * list of failed queries and a footer, all into one StringBuilder. Each section renders as a
 * key/value table, a column grid or an empty-state line, depending on its rows, and a section
 * named "Volumes" also gets usage bars. Snapshot text goes through Esc before it reaches the
 * markup. Contents links and card ids both come from Anchor, so they match. AppVersion and
 * AppCopyright are shared static fields that must be set before Build runs for the footer to show
 * them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace HWInf
{
    /// <summary>
    /// Renders a HardwareSnapshot as one stand-alone HTML report, nothing
    /// external: no stylesheet, no scripts, no fonts, no images. Mail it,
    /// open it from disk, print it.
    /// </summary>
    internal static class ReportBuilder
    {
        /// <summary>
        /// Written into the footer link's href without escaping, so it must stay a plain host name.
        /// </summary>
        public const string AppSite = "soltavex.net";

        // The Program class sets these for the report's footer.
        public static string AppVersion = "v.1.0.0";
        /// <summary>
        /// Plain static fields, so the last values assigned before Build are the ones every later
        /// report uses.
        /// </summary>
        public static string AppCopyright = "(C) SOLTAVEX.NET";

        public static string Build(HardwareSnapshot d)
        {
            // Starts with a large capacity so a long report grows the buffer only a few times.
            var sb = new StringBuilder(256 * 1024);
            sb.Append("<!doctype html>\n<html lang=\"en\">\n<head>\n<meta charset=\"utf-8\">\n");
            sb.Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n");
            // Invariant culture keeps the date digits and separators the same on every system
            // locale.
            sb.Append("<title>HWInf hardware report - ")
              .Append(Esc(d.MachineTitle)).Append(" - ")
              .Append(d.Taken.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture))
              .Append("</title>\n");
            sb.Append("<style>\n").Append(Css).Append("\n</style>\n</head>\n<body>\n<main class=\"wrap\">\n");

            // This call order is the page order; the contents bar and the problems card both
            // depend on the same Problems count, so the link and its target appear together.
            AppendHeader(sb, d);
            AppendTiles(sb, d);
            AppendContents(sb, d);
            foreach (var section in d.Sections)
                AppendSection(sb, section);
            AppendProblems(sb, d);
            AppendFooter(sb, d);

            sb.Append("</main>\n</body>\n</html>\n");
            return sb.ToString();
        }

        static void AppendHeader(StringBuilder sb, HardwareSnapshot d)
        {
            sb.Append("<header class=\"head\">\n  <h1>Hardware report</h1>\n  <p class=\"sub\">");
            // The machine title is always included, even when empty. Chassis and serial are added
            // only when non-empty, so no stray separators appear.
            var bits = new List<string> { d.MachineTitle };
            if (d.Chassis.Length > 0) bits.Add(d.Chassis);
            if (d.Serial.Length > 0)  bits.Add("S/N " + d.Serial);
            // This name comes from the running process environment, not from the snapshot.
            bits.Add(Environment.MachineName);
            bits.Add(d.Taken.ToString("d MMM yyyy, HH:mm:ss", CultureInfo.InvariantCulture));
            // Each bit is escaped before the join, so the separator entity itself stays unescaped.
            sb.Append(string.Join(" &middot; ", bits.Select(Esc)));
            sb.Append("</p>\n</header>\n");
        }

        static void AppendTiles(StringBuilder sb, HardwareSnapshot d)
        {
            // With no tiles, the whole stats grid is left out rather than emitted empty.
            if (d.Tiles.Count == 0) return;
            sb.Append("<section class=\"stats\">\n");
            foreach (var tile in d.Tiles)
                sb.Append("  <div class=\"tile\"><div class=\"tlabel\">").Append(Esc(tile.Label))
                  .Append("</div><div class=\"tvalue\">").Append(Esc(tile.Value))
                  .Append("</div></div>\n");
            sb.Append("</section>\n");
        }

        static void AppendContents(StringBuilder sb, HardwareSnapshot d)
        {
            sb.Append("<nav class=\"toc\">\n");
            // The link text uses the section's Name, but the target uses its Title, matching the
            // id that AppendSection gives the card.
            foreach (var section in d.Sections)
                sb.Append("  <a href=\"#").Append(Anchor(section.Title)).Append("\">")
                  .Append(Esc(section.Name)).Append("</a>\n");
            if (d.Problems.Count > 0)
                sb.Append("  <a href=\"#not-available\">Not available</a>\n");
            sb.Append("</nav>\n");
        }

        static void AppendSection(StringBuilder sb, InfoSection section)
        {
            // Two sections whose titles reduce to the same anchor get duplicate ids, and their
            // links then lead to the first one.
            sb.Append("<section class=\"card\" id=\"").Append(Anchor(section.Title)).Append("\">\n");
            sb.Append("  <h2>").Append(Esc(section.Title)).Append("</h2>\n");

            AppendRows(sb, section);

            // Matched on Name, not Title, so renaming this section's Name would drop its bars.
            if (section.Name == "Volumes")
                AppendVolumeBars(sb, section);

            var extra = section.Extra;
            // The extra block shows only when it has rows; its Empty text is never shown here.
            if (extra != null && extra.Rows != null && extra.Rows.Count > 0)
            {
                sb.Append("  <h3>").Append(Esc(section.Extra.Title)).Append("</h3>\n");
                AppendRows(sb, section.Extra);
            }
            sb.Append("</section>\n");
        }

        static void AppendRows(StringBuilder sb, InfoSection section)
        {
            // An empty section shows its Empty message and no table headings at all.
            if (section.Rows.Count == 0)
            {
                sb.Append("  <p class=\"empty\">").Append(Esc(section.Empty)).Append("</p>\n");
                return;
            }

            if (section.KeyValue)
            {
                AppendKeyValue(sb, section);
                return;
            }

            AppendTable(sb, section);
        }

        /// <summary>
        /// Header rows split the section into sub-tables. Rows Header A, x, y, Header B, z give "h3
        /// A, table(x, y), h3 B, table(z)". A leading or trailing header leaves no empty table,
        /// because a table opens only when a value row arrives.
        /// </summary>
        static void AppendKeyValue(StringBuilder sb, InfoSection section)
        {
            bool open = false;
            foreach (var row in section.Rows)
            {
                if (row.Kind == RowKind.Header)
                {
                    if (open) { sb.Append("  </table>\n"); open = false; }
                    sb.Append("  <h3>").Append(Esc(row.Cell(0))).Append("</h3>\n");
                    continue;
                }
                if (!open) { sb.Append("  <table class=\"kv\">\n"); open = true; }
                // Only the first two cells are used: name in th, value in td. Alarm rows get the
                // class that colours them red.
                sb.Append("    <tr").Append(row.Kind == RowKind.Alarm ? " class=\"rbad\"" : "").Append("><th>")
                  .Append(Esc(row.Cell(0))).Append("</th><td>").Append(Esc(row.Cell(1))).Append("</td></tr>\n");
            }
            if (open) sb.Append("  </table>\n");
        }

        static void AppendTable(StringBuilder sb, InfoSection section)
        {
            sb.Append("  <div class=\"scroll\">\n  <table class=\"grid\">\n    <thead><tr>");
            foreach (var heading in section.Columns)
                sb.Append("<th>").Append(Esc(heading)).Append("</th>");
            sb.Append("</tr></thead>\n    <tbody>\n");

            foreach (var row in section.Rows)
            {
                if (row.Kind == RowKind.Header)
                {
                    // The colspan uses the column count, so a group heading spans the full grid
                    // width.
                    sb.Append("      <tr class=\"rgroup\"><td colspan=\"")
                      .Append(section.Columns.Length).Append("\">")
                      .Append(Esc(row.Cell(0))).Append("</td></tr>\n");
                    continue;
                }
                sb.Append("      <tr").Append(row.Kind == RowKind.Alarm ? " class=\"rbad\"" : "").Append('>');
                // Each data row gets exactly one cell per column heading, whatever the row itself
                // holds.
                for (int c = 0; c < section.Columns.Length; c++)
                    sb.Append("<td>").Append(Esc(row.Cell(c))).Append("</td>");
                sb.Append("</tr>\n");
            }
            sb.Append("    </tbody>\n  </table>\n  </div>\n");
        }

        static void AppendVolumeBars(StringBuilder sb, InfoSection section)
        {
            // Only rows with a Metric get a bar; if none have one, the bars block is skipped.
            var volumes = section.Rows.Where(r => r.Metric != null).ToList();
            if (volumes.Count == 0) return;

            sb.Append("  <div class=\"bars\">\n");
            foreach (var row in volumes)
            {
                // The percentage is clamped to 0–100 so the fill never runs past the track. For
                // example, 82.4 gives tone "warn" (at least 75, below 90) and a fill width of 824.
                double pct = Math.Min(Math.Max(row.Metric.Value, 0), 100);
                string tone = pct >= 90 ? "bad" : (pct >= 75 ? "warn" : "ok");
                // When the second cell reads "not reported", only the first cell is used, so that
                // placeholder is kept out of the label.
                string name = row.Cell(1) == "not reported" ? row.Cell(0) : row.Cell(0) + " " + row.Cell(1);

                // Cells 6, 4 and 5 are read as "used of total, free", so the volume table's column
                // order must keep these positions.
                sb.Append("    <div class=\"bar\">\n      <div class=\"blabel\"><span>")
                  .Append(Esc(name)).Append("</span><span class=\"bnum\">")
                  .Append(Esc(row.Cell(6))).Append(" of ").Append(Esc(row.Cell(4)))
                  .Append(" used &middot; ").Append(Esc(row.Cell(5))).Append(" free</span></div>\n");

                // One SVG per bar: a full-width track with a fill scaled to the
                // used percentage and coloured by how full the volume is.
                sb.Append("      <svg viewBox=\"0 0 1000 16\" preserveAspectRatio=\"none\" role=\"img\" aria-label=\"")
                  .Append(Num(pct, "0.0")).Append(" percent used\">")
                  .Append("<rect class=\"btrack\" x=\"0\" y=\"0\" width=\"1000\" height=\"16\" rx=\"8\"/>")
                  .Append("<rect class=\"bfill ").Append(tone).Append("\" x=\"0\" y=\"0\" width=\"")
                  .Append(Num(pct * 10.0, "0.##")).Append("\" height=\"16\" rx=\"8\"/></svg>\n");

                sb.Append("    </div>\n");
            }
            sb.Append("  </div>\n");
        }

        static void AppendProblems(StringBuilder sb, HardwareSnapshot d)
        {
            if (d.Problems.Count == 0) return;
            // The id must stay "not-available" to match the link written by AppendContents.
            sb.Append("<section class=\"card\" id=\"not-available\">\n  <h2>Not available on this machine</h2>\n");
            sb.Append("  <p class=\"empty\">Windows did not answer these queries. On a desktop or in a virtual ");
            sb.Append("machine that is normal - the class simply does not exist there.</p>\n  <ul class=\"probs\">\n");
            foreach (var p in d.Problems)
                sb.Append("    <li>").Append(Esc(p)).Append("</li>\n");
            sb.Append("  </ul>\n</section>\n");
        }

        static void AppendFooter(StringBuilder sb, HardwareSnapshot d)
        {
            sb.Append("<footer class=\"foot\"><span>HWInf ").Append(Esc(AppVersion))
              .Append("</span><span>Generated ")
              .Append(d.Taken.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture))
              .Append("</span><span><a href=\"https://").Append(AppSite).Append("\">")
              .Append(Esc(AppCopyright))
              .Append("</a></span></footer>\n");
        }

        /// <summary>
        /// Invariant culture writes a dot decimal point, which SVG attributes need on every system
        /// locale.
        /// </summary>
        static string Num(double v, string fmt = "0.##")
        {
            return v.ToString(fmt, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Lowercases the title, turns every non-letter and non-digit into '-', then trims dashes
        /// from both ends. Inner runs are not collapsed: "Memory (RAM)" becomes "memory--ram".
        /// Letters outside ASCII are kept.
        /// </summary>
        static string Anchor(string title)
        {
            var sb = new StringBuilder(title.Length);
            foreach (char c in title.ToLowerInvariant())
                sb.Append(char.IsLetterOrDigit(c) ? c : '-');
            return sb.ToString().Trim('-');
        }

        /// <summary>
        /// '&amp;' is replaced first, so the entities added afterwards are not escaped twice.
        /// Single quotes are left as they are, so this is only for text and double-quoted
        /// attributes. A null string throws.
        /// </summary>
        static string Esc(string s) =>
            s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

        //====================================================================
        // Inline stylesheet: the reader's system UI font, light and dark
        // palettes following the reader's own preference, and print rules.
        //====================================================================
        const string Css = @":root {
  color-scheme: light;
  --plane: #f9f9f7;
  --surface: #fcfcfb;
  --ink: #0b0b0b;
  --ink-2: #52514e;
  --muted: #898781;
  --grid: #e1e0d9;
  --border: rgba(11,11,11,0.10);
  --series: #2a78d6;
  --good: #0ca30c;
  --warning: #fab219;
  --critical: #d03b3b;
  --track: #ebeae4;
}
@media (prefers-color-scheme: dark) {
  :root {
    color-scheme: dark;
    --plane: #0d0d0d;
    --surface: #1a1a19;
    --ink: #ffffff;
    --ink-2: #c3c2b7;
    --muted: #898781;
    --grid: #2c2c2a;
    --border: rgba(255,255,255,0.10);
    --series: #3987e5;
    --track: #2c2c2a;
  }
}
* { box-sizing: border-box; }
body {
  margin: 0;
  background: var(--plane);
  color: var(--ink);
  font: 14px/1.5 system-ui, -apple-system, ""Segoe UI"", sans-serif;
}
.wrap { max-width: 1120px; margin: 0 auto; padding: 32px 20px 48px; }
h1 { font-size: 24px; font-weight: 600; margin: 0 0 4px; letter-spacing: -0.01em; }
h2 { font-size: 15px; font-weight: 600; margin: 0 0 12px; }
h3 { font-size: 13px; font-weight: 600; margin: 20px 0 8px; color: var(--ink-2); }
.sub { margin: 0; color: var(--ink-2); font-size: 13px; }
.head { margin-bottom: 20px; }

.stats {
  display: grid; gap: 10px; margin-bottom: 18px;
  grid-template-columns: repeat(auto-fit, minmax(150px, 1fr));
}
.tile {
  background: var(--surface); border: 1px solid var(--border);
  border-radius: 10px; padding: 12px 14px; min-width: 0;
}
.tlabel { color: var(--muted); font-size: 11px; text-transform: uppercase; letter-spacing: 0.04em; }
.tvalue { font-size: 15px; font-weight: 600; margin-top: 2px; overflow-wrap: anywhere; }

.toc {
  display: flex; flex-wrap: wrap; gap: 6px 8px; margin-bottom: 18px;
  font-size: 12px;
}
.toc a {
  color: var(--ink-2); text-decoration: none;
  border: 1px solid var(--border); border-radius: 999px; padding: 3px 10px;
  background: var(--surface);
}
.toc a:hover { color: var(--ink); border-color: var(--muted); }

.card {
  background: var(--surface); border: 1px solid var(--border);
  border-radius: 10px; padding: 16px 18px; margin-bottom: 16px;
  scroll-margin-top: 12px;
}
.empty { color: var(--muted); font-size: 13px; margin: 0; }

table { border-collapse: collapse; width: 100%; font-size: 13px; }
.scroll { overflow-x: auto; }
.grid th, .grid td { text-align: left; padding: 6px 12px 6px 0; border-bottom: 1px solid var(--grid); white-space: nowrap; }
.grid thead th { color: var(--muted); font-weight: 600; font-size: 11px;
                 text-transform: uppercase; letter-spacing: 0.04em; }
.grid tbody tr:last-child td { border-bottom: none; }
.rgroup td { color: var(--ink-2); font-weight: 600; padding-top: 14px; white-space: normal; }
.rbad td { color: var(--critical); }
.kv th { text-align: left; padding: 6px 16px 6px 0; color: var(--muted); font-weight: 400;
         width: 240px; vertical-align: top; }
.kv td { padding: 6px 0; overflow-wrap: anywhere; }
.kv tr:not(:last-child) th, .kv tr:not(:last-child) td { border-bottom: 1px solid var(--grid); }

.bars { margin-top: 16px; display: grid; gap: 12px; }
.blabel { display: flex; justify-content: space-between; gap: 12px; font-size: 12px; margin-bottom: 4px; }
.bnum { color: var(--muted); }
.bar svg { display: block; width: 100%; height: 16px; }
.btrack { fill: var(--track); }
.bfill.ok { fill: var(--series); }
.bfill.warn { fill: var(--warning); }
.bfill.bad { fill: var(--critical); }

.probs { margin: 10px 0 0; padding-left: 18px; color: var(--ink-2); font-size: 12px; }
.probs li { margin-bottom: 4px; }

.foot {
  display: flex; flex-wrap: wrap; gap: 6px 24px; justify-content: space-between;
  color: var(--muted); font-size: 12px; padding-top: 8px;
}
.foot a { color: var(--ink-2); text-decoration: none; border-bottom: 1px solid var(--border); }
.foot a:hover { color: var(--ink); border-bottom-color: currentColor; }

@media print {
  body { background: #fff; }
  .card, .tile { break-inside: avoid; }
  .toc { display: none; }
  .grid th, .grid td { white-space: normal; }
}";
    }
}
