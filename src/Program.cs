using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Text;
using System.IO;

namespace HWInf
{
    /// <summary>
    /// How one info row renders: a plain name/value pair, a group heading
    /// that spans the full width, or a value that is flagged as a problem.
    /// </summary>
    public enum RowKind { Value, Header, Alarm }
}
namespace HWInf
{
    static class Program
    {
        // The executable is console-less, so ask the console of the window
        // that started us to take our output. A no-op when double-clicked.
        [DllImport("kernel32.dll")]
        private static extern bool AttachConsole(uint processId);

        /// <summary>
        /// WinForms needs a single-threaded apartment for its window, clipboard and dialogs.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // "--report" drops a stand-alone HTML hardware report, "--text"
            // the plain text dump, both in the current directory unless a
            // file name is given as the extra argument. No window opens.
            if (args.Length > 0 && (args[0] == "--report" || args[0] == "-r" ||
                                    args[0] == "--text"   || args[0] == "-t"))
            {
                bool html = args[0] == "--report" || args[0] == "-r";
                // Main returns void, so the result reaches the calling shell through ExitCode.
                // Arguments after the file name are ignored.
                Environment.ExitCode = WriteFile(html, args.Length > 1 ? args[1] : null);
                return;
            }

            Application.EnableVisualStyles();
            // This must run before the first form is created. WinForms throws once a window
            // exists.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }

        /// <summary>Read the machine and write the report; 0 on success.</summary>
        static int WriteFile(bool html, string path)
        {
            // All bits set is the Win32 value for the parent process. The result is ignored, so
            // without a parent console the messages below are lost.
            AttachConsole(uint.MaxValue);
            try
            {
                var snapshot = HardwareReader.Read();
                // The default name ends at the minute, so a second run within the same minute
                // overwrites the first file.
                if (path == null)
                    path = Path.Combine(Environment.CurrentDirectory,
                        "hwinf_" + snapshot.FileStem + "_" +
                        snapshot.Taken.ToString("yyyyMMdd_HHmm") + (html ? ".html" : ".txt"));

                if (html)
                {
                    // The footer reads these statics, so they are set before Build.
                    ReportBuilder.AppVersion = MainForm.VersionText;
                    ReportBuilder.AppCopyright = "(C) SOLTAVEX.NET";
                    // UTF-8 without BOM: the file says so in its meta tag.
                    File.WriteAllText(path, ReportBuilder.Build(snapshot),
                                      new UTF8Encoding(false));
                }
                else
                {
                    File.WriteAllText(path, MainForm.TextDump(snapshot),
                                      new UTF8Encoding(true));    // BOM: Notepad reads it right
                }

                Console.WriteLine("Written: " + path);
                return 0;
            }
            catch (Exception ex)
            {
                // Any failure, from reading the hardware to writing the file, lands here as exit
                // code 1.
                Console.Error.WriteLine("Failed: " + ex.Message);
                return 1;
            }
        }
    }
}
