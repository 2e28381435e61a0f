/*
 * Tests each user job end to end against machine.mof, or an edited copy of it, which Machine.Use
 * points HWINF_WMI at. Window tests run inside Machine.InWindow, which waits until the form's scan
 * has filled _snap. They then read and drive the form's private controls by field name through
 * Machine.Get, so renaming such a field breaks a test only at run time. The report and text tests
 * need no window, and the Main tests call the entry point by reflection.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static HWInf.Tests.Machine;

namespace HWInf.Tests
{
    /// <summary>One short test a job, through MainForm and Program as the program joins them.</summary>
    public class JobTests
    {
        [Fact]
        public void TheWindowScansOnShownAndFillsCategoriesMachineLineAndStatus()
        {
            Use("machine.mof");
            InWindow(form =>
            {
                // The counts 14 and 156 below follow from the contents of machine.mof; editing
                // that file means updating them.
                Assert.Equal(14, Get<ListBox>(form, "_cats").Items.Count);
                Assert.Equal("Fabrikam Tower 7  ·  Desktop  ·  S/N FAB-0007  ·  Windows 10 Pro", Get<Label>(form, "_lblMachine").Text);
                Assert.StartsWith("14 categories, 156 values, read in ", Get<Label>(form, "_lblStatus").Text);
                Assert.Equal(7, Get<TableLayoutPanel>(form, "_tiles").ColumnCount);
                Assert.Contains(Get<ListBox>(form, "_log").Items.Cast<string>(), l => l.Contains("  Scan finished: 14 categories, 156 values in "));
            });
        }

        [Fact]
        public void BrowsingShowsAGridWithItsExtraPartAndAnEmptySectionItsEmptyText()
        {
            Use("machine.mof");
            InWindow(form =>
            {
                ListView list = Get<ListView>(form, "_list");
                Pick(form, "Memory");
                Assert.Equal("Slot", list.Columns[0].Text);
                Assert.Equal(9, list.Columns.Count);
                Assert.Equal(new[] { "DIMM1", "8 GB", "DDR4" }, list.Items[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Take(3).Select(c => c.Text));
                // SMBIOS codes (18 is DDR), and WMI's MemoryType (21 is DDR2) where SMBIOS says 2, unknown.
                Assert.Equal(new[] { "DDR", "DDR2" }, new[] { list.Items[1].SubItems[2].Text, list.Items[2].SubItems[2].Text });
                // Items[3] is the heading of the section's Extra part, which follows the three
                // module rows.
                Assert.Equal(RowKind.Header, ((InfoRow)list.Items[3].Tag).Kind);
                Assert.Equal("Memory totals", list.Items[3].Text);
                Assert.Equal("Installed RAM", list.Items[4].Text);

                Pick(form, "Audio");
                Assert.Equal("No sound device reported.", list.Items.Cast<ListViewItem>().Single().Text);
            });
        }

        [Fact]
        public void RefreshReadsTheChangedRepositoryAndKeepsTheCategory()
        {
            // The edit is made on a copy in the temp folder so machine.mof stays unchanged for
            // other tests; overwriting lets a rerun replace an earlier copy.
            string copy = Path.Combine(Path.GetTempPath(), "hwinf-refresh.mof");
            File.Copy(Use("machine.mof"), copy, true);
            Use(copy);
            InWindow(form =>
            {
                Pick(form, "Volumes");
                // The old snapshot is kept by reference: WaitFor pumps messages until _snap holds
                // a different object, which marks the rescan as applied.
                HardwareSnapshot before = Get<HardwareSnapshot>(form, "_snap");
                // Replacing the quoted string renames the label of the D: volume, the second row
                // of Volumes.
                File.WriteAllText(copy, File.ReadAllText(copy).Replace("\"Data\"", "\"Archive\""));
                Get<Button>(form, "_btnRefresh").PerformClick();
                WaitFor(() => Get<HardwareSnapshot>(form, "_snap") != before);

                Assert.Equal("Volumes", ((InfoSection)Get<ListBox>(form, "_cats").SelectedItem).Name);
                Assert.Equal("Archive", Get<ListView>(form, "_list").Items[1].SubItems[1].Text);
            });
        }

        [Fact]
        public void FindListsMatchesByCategoryAndSaysWhenNothingMatches()
        {
            Use("machine.mof");
            InWindow(form =>
            {
                ListView list = Get<ListView>(form, "_list");
                Get<TextBox>(form, "_find").Text = "fabrikam";
                Assert.Equal(new[] { "Category", "Item", "Value" }, list.Columns.Cast<ColumnHeader>().Select(c => c.Text));
                Assert.Equal("Summary|Manufacturer|Fabrikam", string.Join("|", list.Items[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(c => c.Text)));

                // "Memory in use" is only a group heading: search leaves headings out.
                Get<TextBox>(form, "_find").Text = "Memory in use";
                Assert.Equal("Nothing in this machine matches \"Memory in use\".", list.Items.Cast<ListViewItem>().Single().Text);
            });
        }

        [Fact]
        public void SaveReportWritesTheWholeInventoryAsHtml()
        {
            string html = ReportBuilder.Build(Read());
            Assert.StartsWith("<!doctype html>", html);
            Assert.Contains("<title>HWInf hardware report - Fabrikam Tower 7 - ", html);
            // Splitting on the card's opening tag gives one more piece than there are cards, so 14
            // cards means 14 categories.
            Assert.Equal(14, html.Split(new[] { "<section class=\"card\"" }, StringSplitOptions.None).Length - 1);
            Assert.Contains("<th>Manufacturer</th><td>Fabrikam</td>", html);
        }

        [Fact]
        public void SaveTextWritesEveryCategoryAsText()
        {
            string text = MainForm.TextDump(Read());
            Assert.Contains("Fabrikam Tower 7  S/N FAB-0007", text);
            // Line breaks are normalised to \r\n so the expected text holds where
            // Environment.NewLine is \n.
            Assert.Contains("=== Volumes ===\r\nDrive  |  Label  |  File system", text.Replace(Environment.NewLine, "\r\n"));
            // Columns with no value read "not reported", and 800 of 1000 bytes gives the 80.0 %
            // shown.
            Assert.Contains("D:  |  Data  |  not reported  |  not reported  |  1000 B  |  200 B  |  800 B  |  80.0 %", text);
            Assert.Contains("Manufacturer: Fabrikam", text);
            Assert.Contains("--- Memory in use ---", text);
        }

        [Fact]
        public void CopyPutsTheTableOnTheClipboardAsFlatLines()
        {
            Use("machine.mof");
            InWindow(form =>
            {
                Pick(form, "Volumes");
                Get<Button>(form, "_btnCopy").PerformClick();
                // RemoveEmptyEntries drops the empty piece after a final line break, so only the
                // three volume rows are counted.
                string[] lines = Clipboard.GetText().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                Assert.Equal(3, lines.Length);
                Assert.StartsWith("C:  |  System  |", lines[0]);
                Assert.EndsWith("  3 rows copied.", Get<ListBox>(form, "_log").Items.Cast<string>().Last());
            });
        }

        [Theory]
        [InlineData("--report", "<!doctype html>")]
        [InlineData("-t", "HWInf v.")]
        public void MainWritesTheFileWithoutAWindow(string flag, string start)
        {
            Use("machine.mof");
            string path = Path.Combine(Path.GetTempPath(), "hwinf-main" + flag);
            File.Delete(path);
            Assert.Equal(0, RunMain(flag, path, out string output));
            Assert.Equal("Written: " + path, output.Trim());
            Assert.StartsWith(start, File.ReadAllText(path));
        }

        [Fact]
        public void MainNamesTheFileAfterTheMachineOrFailsWithExitCodeOne()
        {
            Use("machine.mof");
            string folder = Path.Combine(Path.GetTempPath(), "hwinf-default");
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            Directory.CreateDirectory(folder);
            string before = Environment.CurrentDirectory;
            try
            {
                // With no path given, Main writes into the current directory, so the test switches
                // to the folder and restores the old one in finally.
                Environment.CurrentDirectory = folder;
                Assert.Equal(0, RunMain("-r", null, out _));
            }
            finally { Environment.CurrentDirectory = before; }
            // The name is hwinf_, the machine's FileStem, today's date and four digits: "Fabrikam
            // Tower 7" becomes Fabrikam_Tower_7.
            Assert.Matches(@"^hwinf_Fabrikam_Tower_7_" + DateTime.Now.ToString("yyyyMMdd") + @"_\d{4}\.html$", Path.GetFileName(Directory.GetFiles(folder).Single()));

            // The folder named missing does not exist, so writing fails and Main must end with
            // exit code 1.
            Assert.Equal(1, RunMain("--text", Path.Combine(folder, "missing", "t.txt"), out _));
        }

        private static int RunMain(string flag, string path, out string output)
        {
            TextWriter console = Console.Out;
            StringWriter captured = new StringWriter();
            Console.SetOut(captured);
            try
            {
                string[] args = path == null ? new[] { flag } : new[] { flag, path };
                // Main's string array is passed as the single element of the argument array; the
                // exit code is read from Environment.ExitCode, not from what Invoke returns.
                typeof(MainForm).Assembly.EntryPoint.Invoke(null, new object[] { args });
                return Environment.ExitCode;
            }
            finally
            {
                Console.SetOut(console);
                // Environment.ExitCode lasts for the whole process, so it is put back to 0 lest a
                // failing run's 1 carry into the next call.
                Environment.ExitCode = 0;
                output = captured.ToString();
            }
        }
    }
}
