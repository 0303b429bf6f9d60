/*
 * Checks that SettingsClass converts between its fixed-width text record and its string fields
 * under both period and comma decimal cultures, and that the two collection types write XML to a
 * stream and read it back. Tests that change the thread culture restore it in a finally block, so
 * later tests on the same thread keep their culture. Tool.Record supplies the expected record for
 * a given note, and each test compares both the parsed fields and the rebuilt string against it.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace CrimpControlSoftware.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Runs once per culture. The same record must parse to a nominal voltage written with that
        /// culture's separator, "14.0" or "14,0", and must rebuild to the identical string, so both
        /// parsing and formatting follow the current culture.
        /// </summary>
        [Theory]
        [InlineData("en-US", "14.0")]
        [InlineData("fr-FR", "14,0")]
        public void RecordRoundTripsUnderEitherSeparator(string culture, string nominal)
        {
            CultureInfo previous = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo(culture);
            try
            {
                SettingsClass settings = SettingsClass.SettingsFromString(Tool.Record("Line 4 press"));
                Assert.Equal(nominal, settings.Battery_U_Nominal);
                Assert.Equal(new[] { "1500", "300", "20000" }, new[] { settings.Crimps_number, settings.Crimps_servicing, settings.Crimps_blocking });
                // Comparing the whole rebuilt record catches any field whose width or padding
                // changes during the round trip.
                Assert.Equal(Tool.Record("Line 4 press"), settings.SettingsToString());
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = previous;
            }
        }

        [Fact]
        public void RecordRulesForTypedValuesAndTheNote()
        {
            CultureInfo previous = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            try
            {
                // A comma typed under a period culture still reads as the decimal separator, and
                // the note is cut to its 32 characters.
                SettingsClass settings = new SettingsClass { Battery_U_Nominal = "14,5", Text = new string('n', 40) };
                string record = settings.SettingsToString();
                // The record begins with the nominal voltage as four digits without a separator,
                // so 14.5 becomes "0145".
                Assert.Equal("0145", record.Substring(0, 4));
                // The record keeps its fixed length of 127 characters whatever the note length,
                // the same length a full device read returns in the USB tests.
                Assert.Equal(127, record.Length);
                // Writing the record changes the object itself: after SettingsToString the Text
                // property holds only the shortened note.
                Assert.Equal(new string('n', 32), settings.Text);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = previous;
            }
        }

        [Fact]
        public void CollectionsSaveAndLoadAsXml()
        {
            SettingsCollection saved = new SettingsCollection();
            saved.Add(new SettingsClass { Parameters_Name = "Press 1", Crimps_blocking = "15000" });
            MemoryStream stream = new MemoryStream();
            saved.SaveAsXML(stream);
            // Saving leaves the position at the end of the stream, where loading would find
            // nothing, so the stream is rewound first.
            stream.Position = 0;
            SettingsCollection loaded = SettingsCollection.LoadFromXML(stream);
            Assert.Equal("Press 1", loaded[0].Parameters_Name);
            Assert.Equal("15000", loaded[0].Crimps_blocking);

            // ControlSettingsCollection has its own save and load pair, which is checked the same
            // way.
            ControlSettingsCollection control = new ControlSettingsCollection();
            control.Add(new SettingsClass { Parameters_Name = "Control 1" });
            stream = new MemoryStream();
            control.SaveAsXML(stream);
            stream.Position = 0;
            Assert.Equal("Control 1", ControlSettingsCollection.LoadFromXML(stream)[0].Parameters_Name);
        }

        [Fact]
        public void LoadingAStreamThatIsNotSuchXmlGivesNull()
        {
            // Well-formed XML with a different root and an empty stream both give null rather than
            // an exception, so callers must check the result.
            Assert.Null(SettingsCollection.LoadFromXML(new MemoryStream(Encoding.UTF8.GetBytes("<tools><tool/></tools>"))));
            Assert.Null(ControlSettingsCollection.LoadFromXML(new MemoryStream()));
        }
    }
}
