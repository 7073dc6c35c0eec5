/*
 * Each test gets a fresh DataParser on its own temporary database file, with the tables already
 * created and every log event it raises collected in a list. The constructor does this setup, and
 * Dispose disconnects before deleting the file. The tests write patient and QC results through
 * AddMeasurementData, then read them back through QueryMeasurements or HasRecord. They check how
 * fields are stored and ordered, which inputs are refused or logged as errors, and what an
 * unconnected parser returns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Xunit;

namespace LuciaWindowsApplication.Tests
{
    public class DataParserTests : IDisposable
    {
        /// <summary>
        /// A Guid name gives each test instance its own file, so no test sees rows left by another.
        /// </summary>
        readonly string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
        readonly DataParser parser = new DataParser();
        readonly List<LogEventArgs> log = new List<LogEventArgs>();

        public DataParserTests()
        {
            parser.Log += (sender, e) => log.Add(e);
            parser.ConnectDB(path);
            parser.CreateTables();
        }

        public void Dispose()
        {
            parser.DisconnectDB();
            File.Delete(path);
        }

        /// <summary>
        /// A minimal patient result. The apostrophe in the operator id must come back unchanged,
        /// and "high" must read back as 1.
        /// </summary>
        internal static Dictionary<string, string> Patient(string id) => new Dictionary<string, string>
        {
            ["id"] = id, ["datetime"] = "2020-01-31T10:15:00", ["operator_id"] = "O'Neil", ["temp_status"] = "high",
        };

        internal static Dictionary<string, string> Qc(string id) => new Dictionary<string, string>
        {
            ["id"] = id, ["sample_id"] = "S1", ["accepted"] = "True",
        };

        /// <summary>
        /// Fails the test if the query fails, so callers can count rows without checking.
        /// </summary>
        DataRow[] Rows()
        {
            Assert.True(parser.QueryMeasurements(out DataSet dataSet));
            return dataSet.Tables[0].Rows.Cast<DataRow>().ToArray();
        }

        [Fact]
        public void ConnectDBCreatesTheFileAndCreateTablesKeepsRows()
        {
            Assert.True(File.Exists(path));
            parser.AddMeasurementData("SN1", false, Patient("1"));
            // Calling CreateTables a second time must leave the stored row in place.
            parser.CreateTables();
            Assert.Single(Rows());
        }

        [Fact]
        public void StoresAPatientResult()
        {
            var json = Patient("42");
            // The test expects this value to give an Error log naming temperature, with Temp
            // stored as NULL and the row still saved.
            json["temperature"] = "12.5";
            Assert.True(parser.AddMeasurementData("SN1", false, json));

            DataRow row = Rows().Single();
            // The one datetime field is expected to come back split into Date and Time.
            Assert.Equal("2020-01-31", row["Date"]);
            Assert.Equal("10:15:00", row["Time"]);
            Assert.Equal("O'Neil", row["Operator_ID"]);
            Assert.Equal(1L, Convert.ToInt64(row["Temp_status"]));
            Assert.Equal("false", row["Is_QC"]);
            Assert.Equal("SN1", row["Device"]);
            Assert.Contains(log, e => e.Type == LogEventType.Error && e.Message.Contains("temperature"));
            // Reads the Temp column through the open connection.
            using (var cmd = new System.Data.SQLite.SQLiteCommand("SELECT Temp FROM PM_DATA", parser.Connection))
                Assert.Equal(DBNull.Value, cmd.ExecuteScalar());
        }

        [Fact]
        public void StoresAQcResultAfterThePatientResults()
        {
            Assert.True(parser.AddMeasurementData("SN1", true, Qc("7")));
            Assert.True(parser.AddMeasurementData("SN1", false, Patient("8")));

            DataRow[] rows = Rows();
            // The QC result was added first, yet it must come after the patient row.
            Assert.Equal(new[] { "false", "true" }, rows.Select(r => (string)r["Is_QC"]));
            Assert.Equal("S1", rows[1]["Sample_ID"]);
            // The string "True" must read back as the boolean true.
            Assert.Equal(true, rows[1]["Accepted"]);
        }

        [Fact]
        public void AResultWithoutIdIsRefused()
        {
            var json = Patient("1");
            json.Remove("id");
            Assert.False(parser.AddMeasurementData("SN1", false, json));
            Assert.Contains(log, e => e.Type == LogEventType.Error);
            // A refused result must leave no row behind.
            Assert.Empty(Rows());
        }

        [Fact]
        public void HasRecordMatchesSerialRecordAndTable()
        {
            parser.AddMeasurementData("SN1", false, Patient("5"));
            // The string id "5" is looked up as the number 5, and a match needs the same serial
            // and table.
            Assert.True(parser.HasRecord("PM_DATA", "SN1", 5));
            Assert.False(parser.HasRecord("PM_DATA", "SN2", 5));
            Assert.False(parser.HasRecord("QC_DATA", "SN1", 5));
        }

        [Fact]
        public void ClearRecordsEmptiesBothTables()
        {
            parser.AddMeasurementData("SN1", false, Patient("1"));
            parser.AddMeasurementData("SN1", true, Qc("2"));
            parser.ClearRecords();
            Assert.Empty(Rows());
            Assert.Equal(LogEventType.Info, log.Last().Type);
        }

        [Fact]
        public void WithoutAConnection()
        {
            // This parser was never connected. DisconnectDB must not throw, and the query must
            // report failure with a null DataSet.
            var unconnected = new DataParser();
            unconnected.DisconnectDB();
            Assert.False(unconnected.QueryMeasurements(out DataSet dataSet));
            Assert.Null(dataSet);
        }
    }
}
