using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Every test points HWINF_WMI at a repository file of its own, so none may run beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HWInf.Tests
{
    /// <summary>The test repositories, and the window driven on a thread of its own.</summary>
    internal static class Machine
    {
        public static string Use(string mof)
        {
            // A relative name is taken from the test assembly's folder; a rooted path is kept as
            // it is.
            string path = Path.IsPathRooted(mof) ? mof : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, mof);
            Environment.SetEnvironmentVariable("HWINF_WMI", path);
            return path;
        }

        public static HardwareSnapshot Read(string mof = "machine.mof")
        {
            Use(mof);
            return HardwareReader.Read();
        }

        // Mono's Windows Forms keeps to the first thread that made a window: every window test runs on this one.
        private static readonly BlockingCollection<Action> Work = StartUiThread();

        private static BlockingCollection<Action> StartUiThread()
        {
            BlockingCollection<Action> work = new BlockingCollection<Action>();
            // A background thread lets the test process exit while this thread is still waiting
            // for work.
            Thread thread = new Thread(() => { foreach (Action a in work.GetConsumingEnumerable()) a(); }) { IsBackground = true };
            // Windows Forms and the clipboard need a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return work;
        }

        /// <summary>Runs a window test on the STA thread of the windows, as Program.Main does.</summary>
        public static void OnUiThread(Action body)
        {
            Exception error = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                // The failure is carried back to the caller. done is set in finally, so Wait
                // returns even when the test throws.
                Work.Add(() => { try { body(); } catch (Exception ex) { error = ex; } finally { done.Set(); } });
                done.Wait();
            }
            // Rethrowing this way keeps the original stack trace.
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>Runs a test on a MainForm shown, once its scan on Shown has been applied.</summary>
        public static void InWindow(Action<MainForm> test) => OnUiThread(() =>
        {
            using (MainForm form = new MainForm())
            {
                form.Show();
                // _snap stays null until the scan started on Shown has been applied to the window.
                WaitFor(() => Get<HardwareSnapshot>(form, "_snap") != null);
                test(form);
            }
        });

        public static void WaitFor(Func<bool> done)
        {
            DateTime until = DateTime.Now.AddSeconds(30);
            while (!done())
            {
                if (DateTime.Now > until) throw new TimeoutException();
                // Events are pumped here because the scan's result is applied on this same thread.
                // A plain sleep would wait until the timeout.
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Private fields are read by name. A renamed field makes GetField return null, and the
        /// read fails with NullReferenceException.
        /// </summary>
        public static T Get<T>(object form, string field) =>
            (T)form.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

        public static void Pick(MainForm form, string category)
        {
            ListBox cats = Get<ListBox>(form, "_cats");
            cats.SelectedItem = FindItem(cats, category);
        }

        private static object FindItem(ListBox cats, string name)
        {
            foreach (InfoSection s in cats.Items)
                if (s.Name == name) return s;
            // Naming the missing category in the exception shows which Pick failed.
            throw new ArgumentException(name);
        }
    }
}
