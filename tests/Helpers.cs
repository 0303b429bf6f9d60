/*
 * Gives the tests a fresh simulated tool and a single UI thread on which the whole program runs.
 * Tool sets the environment variables the stubs read and edits the tool's memory file. Ui queues
 * work onto one STA thread, blocks the test until that work ends and rethrows its errors. Because
 * these variables and USBToolManager.USB_NEW are process-wide, the assembly turns off parallel
 * test runs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using CrimpControlSoftware;
using CrimpToolSimulator;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CrimpControlSoftware.Tests
{
    /// <summary>
    /// Attaches the simulated tool with a memory file of its own for each test.
    /// </summary>
    static class Tool
    {
        public static void Attach(string link, params string[] memoryLines)
        {
            Environment.SetEnvironmentVariable("CRIMPTOOL", link);
            Environment.SetEnvironmentVariable("CRIMPTOOL_OTHER", null);
            // A new file name on each call means no memory carries over from an earlier test. Load
            // below then creates the file with the defaults.
            Environment.SetEnvironmentVariable("CRIMPTOOL_FILE", Path.Combine(Path.GetTempPath(), "crimptool-" + Guid.NewGuid() + ".txt"));
            Dictionary<string, string> memory = SimulatedTool.Load();
            foreach (string line in memoryLines)
                memory[line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1);
            SimulatedTool.Save(memory);
            USBToolManager.USB_NEW = link == "hid";
        }

        public static string Get(string key)
        {
            return SimulatedTool.Load()[key];
        }

        public static void Set(string key, string value)
        {
            Dictionary<string, string> memory = SimulatedTool.Load();
            memory[key] = value;
            SimulatedTool.Save(memory);
        }

        /// <summary>
        /// A settings record in the tool's layout: counters 01500 / 00300 / 20000, then the note.
        /// </summary>
        public static string Record(string note)
        {
            // The fixed part is 95 characters and the note is padded to 32, giving the 127 of
            // SettingsLength. A note longer than 32 characters is kept whole and makes the record
            // longer.
            return "0140015001100080" + "0400010008000080" + "015000030020000" + "0000" + "002502750175"
                + "00200080" + "0050" + "005000050002" + "00503250" + note.PadRight(32);
        }
    }

    /// <summary>
    /// Runs every window of the tests on one thread, as the program runs them on its own.
    /// </summary>
    static class Ui
    {
        static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();

        static Ui()
        {
            // The loop never ends, so the thread is a background one and dies with the process.
            // STA is needed for Windows Forms.
            Thread thread = new Thread(() => { foreach (Action action in work.GetConsumingEnumerable()) action(); });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public static void Run(Action action)
        {
            Exception error = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                work.Add(() => { try { action(); } catch (Exception e) { error = e; } finally { done.Set(); } });
                // The caller blocks until the action has run. A failure is then rethrown here with
                // its original stack.
                done.Wait();
            }
            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>
        /// Starts the program as Program.Main does, answers its message boxes in order (OK when no
        /// answer is left) and gives the tool window, once shown, to onWindow, then closes it.
        /// Returns the captions of the message boxes.
        /// </summary>
        public static List<string> RunProgram(Action<DeviceForm> onWindow, params string[] answers)
        {
            List<string> captions = new List<string>();
            Run(() =>
            {
                Queue<string> pending = new Queue<string>(answers);
                Exception error = null;
                bool windowSeen = false;
                // After two minutes the tick closes any open form that the first two cases do not
                // take, so a hung run still ends.
                DateTime deadline = DateTime.Now.AddMinutes(2);
                // This is a Windows Forms timer, so its ticks run on this thread inside whichever
                // message loop is pumping, including Application.Run and MessageBox.Show.
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
                timer.Tick += (s, e) =>
                {
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                    {
                        if (form is DeviceForm && form.Visible && !windowSeen)
                        {
                            // Run outside the tick, so that the timer goes on answering the
                            // message boxes that onWindow brings up.
                            windowSeen = true;
                            form.BeginInvoke((Action)(() =>
                            {
                                try { if (onWindow != null) onWindow((DeviceForm)form); } catch (Exception ex) { error = ex; }
                                // Closing the window ends Application.Run in Main, which lets the
                                // Invoke call below return.
                                form.Close();
                            }));
                        }
                        else if (form.GetType().Name.Contains("MessageBox") && form.Visible && form.Tag == null)
                        {
                            // The tag marks the box as answered, so a box still visible on the
                            // next tick is not clicked again.
                            form.Tag = "answered";
                            captions.Add(form.Text);
                            string answer = pending.Count > 0 ? pending.Dequeue() : "OK";
                            // The '&' mnemonics are stripped from button texts before matching, so
                            // Yes finds &Yes.
                            form.Controls.OfType<Button>().First(b => b.Text.Replace("&", "") == answer).PerformClick();
                        }
                        else if (DateTime.Now > deadline)
                            form.Close();
                    }
                };
                timer.Start();
                try
                {
                    Type program = typeof(DeviceForm).Assembly.GetType("CrimpControlSoftware.Program");
                    // Main is static and not public, so it is reached by reflection. It runs on
                    // this UI thread and returns only when its loop ends.
                    program.GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
                }
                finally
                {
                    timer.Dispose();
                }
                if (error != null)
                    ExceptionDispatchInfo.Capture(error).Throw();
                // Fails when a window appeared with no callback to take it, or when a callback was
                // given but no window appeared.
                if ((onWindow != null) != windowSeen)
                    throw new Exception((windowSeen ? "The tool window was shown" : "The tool window was not shown") + "; messages: " + string.Join(", ", captions));
            });
            return captions;
        }

        public static string Text(Control parent, string name)
        {
            // Single throws unless exactly one control in the whole tree has this name.
            return parent.Controls.Find(name, true).Single().Text;
        }
    }
}
