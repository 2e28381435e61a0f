/*
 * Checks the rules the user jobs depend on, each against a snapshot read from machine.mof or
 * nocimv2.mof and, where it matters, the HTML that ReportBuilder.Build makes from it.
 */
using System.Globalization;
using System.Linq;
using Xunit;
using static HWInf.Tests.Machine;

namespace HWInf.Tests
{
    /// <summary>The rules that the jobs rest on.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Single throws when no section, or more than one, has the name, failing the test.
        /// </summary>
        private static InfoSection Section(HardwareSnapshot snap, string name) => snap.Sections.Single(s => s.Name == name);

        [Fact]
        public void AVolume90PercentFullIsAnAlarmAndARedBar75PercentAWarning()
        {
            HardwareSnapshot snap = Read();
            // C: is 95.0 % used, past the 90 % line, so it alone is an Alarm; D: at 80.0 % and E:
            // at 10.0 % stay plain values.
            Assert.Equal(new[] { RowKind.Alarm, RowKind.Value, RowKind.Value }, Section(snap, "Volumes").Rows.Select(r => r.Kind).ToArray());

            string html = ReportBuilder.Build(snap);
            Assert.Contains("<tr class=\"rbad\"><td>C:</td><td>System</td>", html);
            // The bars split the same volumes three ways: 95.0 gives bad, 80.0 passes the 75 %
            // mark and gives warn, 10.0 gives ok.
            Assert.Contains("aria-label=\"95.0 percent used\"><rect class=\"btrack\" x=\"0\" y=\"0\" width=\"1000\" height=\"16\" rx=\"8\"/><rect class=\"bfill bad\"", html);
            Assert.Contains("aria-label=\"80.0 percent used\"><rect class=\"btrack\" x=\"0\" y=\"0\" width=\"1000\" height=\"16\" rx=\"8\"/><rect class=\"bfill warn\"", html);
            Assert.Contains("aria-label=\"10.0 percent used\"><rect class=\"btrack\" x=\"0\" y=\"0\" width=\"1000\" height=\"16\" rx=\"8\"/><rect class=\"bfill ok\"", html);
        }

        [Fact]
        public void ADiskIsMatchedToItsPhysicalDiskBySerialElseModelElseSize()
        {
            InfoSection disks = Section(Read(), "Disk drives");
            // Cell(0) is the disk's name and Cell(2) the media type taken from the matched
            // physical disk.
            Assert.Equal(new[] { "Alpha:SSD", "Beta Disk:HDD", "Cee:SCM", "Dee:Fixed disk" }, disks.Rows.Select(r => r.Cell(0) + ":" + r.Cell(2)));
            // The SMART counters come with the match: the reliability counter related to the physical disk.
            Assert.Equal(1234.ToString("#,0", CultureInfo.CurrentCulture) + " h", disks.Rows[0].Cell(7));
        }

        [Fact]
        public void AMissingRootCimV2PutsEachQueryUnderProblemsAndTheReportsNotAvailable()
        {
            HardwareSnapshot snap = Read("nocimv2.mof");
            // With no root\CIMV2 in the file, every one of the 23 queries fails with "Invalid
            // namespace" and lands in Problems.
            Assert.Equal(23, snap.Problems.Count);
            Assert.All(snap.Problems, p => Assert.EndsWith(@"(root\CIMV2): Invalid namespace", p));
            Assert.Contains(@"Win32_ComputerSystem (root\CIMV2): Invalid namespace", snap.Problems);

            string html = ReportBuilder.Build(snap);
            Assert.Contains("<a href=\"#not-available\">Not available</a>", html);
            Assert.Contains(@"<li>Win32_BIOS (root\CIMV2): Invalid namespace</li>", html);
        }

        [Fact]
        public void TheReportEscapesWhatItPrints()
        {
            string html = ReportBuilder.Build(Read());
            Assert.Contains("<td>&lt;b&gt;Ink &amp; &quot;Co&quot;&lt;/b&gt;</td>", html);
            Assert.DoesNotContain("<b>Ink", html);
        }

        [Fact]
        public void AMissingValueReadsNotReported()
        {
            HardwareSnapshot snap = Read();
            Assert.Equal("not reported", Section(snap, "Summary").Rows.Single(r => r.Cell(0) == "System type").Cell(1));
            InfoRow blankLabel = Section(snap, "Volumes").Rows[2];
            Assert.Equal("not reported", blankLabel.Cell(1));
            // The report's bar names such a volume by its drive alone.
            Assert.Contains("<div class=\"blabel\"><span>E:</span>", ReportBuilder.Build(snap));
        }
    }
}
