/*
 * LogExtensionTests checks that each log helper passes its sender, type and message on, and that a
 * null handler can be called without throwing. FormTests first paints a CircularButton and checks
 * the shape of its Region. It then fills a temporary database through a DataParser, opens a
 * MainForm on it, and checks the grid and the log before and after a click on the clear button.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

namespace LuciaWindowsApplication.Tests
{
    public class LogExtensionTests
    {
        [Fact]
        public void EachHelperDeliversItsType()
        {
            LogEventHandler handler = null;
            // Calling a helper on a null handler must not throw.
            handler.Error(this, "nobody listens");

            var log = new List<string>();
            handler += (sender, e) => log.Add((sender == this) + " " + e.Type + " " + e.Message);
            handler.Debug(this, "d");
            handler.Info(this, "i");
            handler.Warning(this, "w");
            handler.Error(this, "e");
            Assert.Equal(new[] { "True Debug d", "True Info i", "True Warning w", "True Error e" }, log);
        }
    }

    /// <summary>Controls are made one at a time, so these share one class.</summary>
    public class FormTests
    {
        [Fact]
        public void CircularButtonIsRoundOncePainted()
        {
            using (var button = new CircularButton { Size = new Size(100, 100) })
            using (var bitmap = new Bitmap(100, 100))
            {
                // Painting to a bitmap draws the button off screen, after which its Region must
                // leave out the corner and keep the centre.
                button.DrawToBitmap(bitmap, new Rectangle(0, 0, 100, 100));
                Assert.True(button.Region.IsVisible(50, 50));
                Assert.False(button.Region.IsVisible(2, 2));
            }
        }

        [Fact]
        public void MainFormShowsAndClearsTheStoredResults()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
            var parser = new DataParser();
            parser.ConnectDB(path);
            parser.CreateTables();
            parser.AddMeasurementData("SN1", false, DataParserTests.Patient("1"));
            parser.AddMeasurementData("SN1", true, DataParserTests.Qc("2"));
            // The parser disconnects before the form opens the same file.
            parser.DisconnectDB();

            using (var form = new MainForm(path))
            {
                form.Show();
                // One patient row and one QC row; the form allows no new-row line, so the count is
                // exactly two.
                Assert.Equal(2, form.measurementsGrid.Rows.Count);
                form.clearButton.PerformClick();
                Assert.Equal(0, form.measurementsGrid.Rows.Count);
                Assert.Contains("Info: Deleted all measurements", form.logList.Items.Cast<string>());
                form.Close();
            }
            File.Delete(path);
        }
    }
}
