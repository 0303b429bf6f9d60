/*
 * Drives the whole program against the simulated crimp tool and checks both what the tool window
 * shows and what reaches the tool's memory file. Each test attaches the tool on one link with
 * chosen memory lines, starts the program through Ui.RunProgram, acts on the window in the
 * callback, and then reads the memory back through Tool.Get. The captions of the message boxes are
 * returned in order, and a null callback asserts that no window opens.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CrimpToolSimulator;
using Xunit;

namespace CrimpControlSoftware.Tests
{
    public class DeviceFormTests
    {
        [Theory]
        [InlineData("ftdi", "COM", "COM7")]
        [InlineData("hid", "USB", "USB")]
        public void OpeningShowsWhatTheToolHolds(string link, string type, string port)
        {
            // For ftdi the port label comes from the port line, COM7, while the hid case expects
            // USB in its place.
            Tool.Attach(link, "identity=CT-300|25110042|3.1", "port=COM7", "crimps=02000", "good=01990",
                "settings=" + Tool.Record("Line 4 press"));
            Dictionary<string, string> shown = new Dictionary<string, string>();
            Ui.RunProgram(form =>
            {
                foreach (string name in new[] { "NameLabel", "IDLabel", "VersionLabel", "PortLabel", "StatusLabel", "lblType",
                    "Crimp_Number_Label", "Crimp_Maint_Cycle", "Crimp_Service_Label", "Crimp_Stop_Label", "Crimp_Good_Label", "textBox1" })
                    shown[name] = Ui.Text(form, name);
            });
            Assert.Equal(new[] { "CT-300", "25110042", "3.1", port, "OK", type },
                new[] { shown["NameLabel"], shown["IDLabel"], shown["VersionLabel"], shown["PortLabel"], shown["StatusLabel"], shown["lblType"] });
            // The record carries 01500, 00300 and 20000, and the tool counts 02000 crimps and
            // 01990 good ones. The expected 2300 is 2000 + 300, and 18000 is 20000 − 2000.
            Assert.Equal(new[] { "2300", "300", "2000", "18000", "1990" },
                new[] { shown["Crimp_Number_Label"], shown["Crimp_Maint_Cycle"], shown["Crimp_Service_Label"], shown["Crimp_Stop_Label"], shown["Crimp_Good_Label"] });
            Assert.StartsWith("Line 4 press", shown["textBox1"]);
        }

        [Fact]
        public void WithoutToolTheSearchEndsInTheNoToolMessageAndNoWindow()
        {
            // A null link removes CRIMPTOOL, so neither stub offers a tool and the only dialog is
            // the no-tool message.
            Tool.Attach(null);
            List<string> captions = Ui.RunProgram(null);
            Assert.Equal(new[] { clsLanguage.Get("ID_USB_ERR") }, captions);
        }

        // The flags read at opening are written back: "20" is serialized and control, "01" calibration.
        [Theory]
        [InlineData("ftdi", "20", true, false, true)]
        [InlineData("hid", "01", false, true, false)]
        public void SendingTheNoteWritesItWithTheFlagsReadAndShowsTheToolAfterwards(string link, string flags, bool serialized, bool calibration, bool control)
        {
            Tool.Attach(link, "flags=" + flags);
            string shownNote = null;
            bool[] formFlags = null;
            List<string> captions = Ui.RunProgram(form =>
            {
                form.Controls.Find("textBox1", true).Single().Text = "Checked 13 Dec";
                ((Button)form.Controls.Find("userTextButton", true).Single()).PerformClick();
                shownNote = Ui.Text(form, "textBox1");
                formFlags = new[] { form.FlagSerialized, form.FlagCalibration, form.FlagControl };
            }, "Yes", "OK");
            // The first answer, Yes, accepts the confirmation, and OK then closes the dialog whose
            // caption is ID_PRG.
            Assert.Equal(new[] { "Confirmation", clsLanguage.Get("ID_PRG") }, captions);
            Assert.Equal(Tool.Record("Checked 13 Dec"), Tool.Get("settings"));
            Assert.Equal(flags, Tool.Get("flags"));
            // The crimp counter keeps its default of 01500, so sending the note must not reset it.
            Assert.Equal("01500", Tool.Get("crimps"));
            Assert.StartsWith("Checked 13 Dec", shownNote);
            Assert.Equal(new[] { serialized, calibration, control }, formFlags);
        }

        [Fact]
        public void ClosingTheWindowResetsTheTool()
        {
            Tool.Attach("ftdi");
            // The stubs write mode run only when SetPins sees 0xFF, 0xF8, 0xF0, so this passes
            // only if closing the window sends that reset sequence on the FTDI link.
            Ui.RunProgram(form => Tool.Set("mode", "flash"));
            Assert.Equal("run", Tool.Get("mode"));
        }

        [Fact]
        public void IncrementCrimpNumberRaisesTheTotalShown()
        {
            Tool.Attach("hid");
            string total = null;
            Ui.RunProgram(form =>
            {
                form.IncrementCrimpNumber();
                total = Ui.Text(form, "Crimp_Number_Label");
            });
            // With default memory the same sum gives 1500 + 300 = 1800, so 1801 is one step above
            // it.
            Assert.Equal("1801", total);
        }

        [Fact]
        public void ControlOptionsFileIsCreatedWhenMissingAndLoaded()
        {
            string file = Path.Combine(Path.GetDirectoryName(typeof(DeviceForm).Assembly.Location), "ControlSettings.xml");
            // Deleting the file makes the first run create it, and the second run must then load
            // the collection written below.
            File.Delete(file);
            Tool.Attach("hid");
            Ui.RunProgram(form => { });
            Assert.True(File.Exists(file));

            ControlSettingsCollection saved = new ControlSettingsCollection();
            saved.Add(new SettingsClass { Text = "Press 2" });
            using (FileStream fs = File.Create(file))
                saved.SaveAsXML(fs);
            ControlSettingsCollection loaded = null;
            Ui.RunProgram(form => loaded = form.controlSettings);
            Assert.Equal("Press 2", loaded[0].Text);
        }
    }

    public class DeviceFormBranchTests
    {
        [Fact]
        public void AnsweringNoToTheNoteWritesNothing()
        {
            Tool.Attach("hid");
            string before = File.ReadAllText(SimulatedTool.FilePath);
            List<string> captions = Ui.RunProgram(form =>
            {
                form.Controls.Find("textBox1", true).Single().Text = "Not sent";
                ((Button)form.Controls.Find("userTextButton", true).Single()).PerformClick();
            }, "No");
            Assert.Equal(new[] { "Confirmation" }, captions);
            // The whole memory file must read the same after the run, opening included, so any
            // write from the note path fails the test.
            Assert.Equal(before, File.ReadAllText(SimulatedTool.FilePath));
        }

        [Fact]
        public void IdentityWithoutThreeFieldsGivesTheReadError()
        {
            // With only two '|' fields the identity lacks a version, so the read error is expected
            // and no window opens.
            Tool.Attach("ftdi", "identity=CT-300|25110042");
            List<string> captions = Ui.RunProgram(null);
            Assert.Equal(new[] { clsLanguage.Get("ID_LEC_ERR") }, captions);
        }
    }
}
