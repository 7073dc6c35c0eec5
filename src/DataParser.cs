/*
 * Stores device measurement records in a local SQLite file and reads them back for display. A
 * caller opens the file with ConnectDB and runs CreateTables; after that it can insert, check,
 * clear or query rows, and each of those uses the shared Connection, which must already be open.
 * Incoming measurements arrive as string dictionaries. Each field is turned into an SQL literal by
 * one of the Parse helpers, and AddMeasurementData joins those literals into one INSERT into the
 * patient or QC table. ClearRecords and QueryMeasurements catch their exceptions, and
 * AddMeasurementData catches those of its SQL step; each reports them through the Log event, with
 * a false result where the method returns one.
 */
using System;
using System.IO;
using System.Data;
using System.Data.SQLite;
using System.Collections.Generic;

namespace LuciaWindowsApplication
{
    public class DataParser
    {
        /// <summary>
        /// Raised through the LogExtension methods, which check for null, so the class works even
        /// when nothing subscribes.
        /// </summary>
        public event LogEventHandler Log;

        /// <summary>
        /// IF NOT EXISTS lets CreateTables run on every start without touching existing rows; Id is
        /// the local row key, while Record together with Serial is what HasRecord matches on.
        /// </summary>
        const string CREATE_PM_TABLE_QUERY = @"
            CREATE TABLE IF NOT EXISTS [PM_DATA](
                [Id]          INTEGER PRIMARY KEY AUTOINCREMENT,
                [Record]      INTEGER NOT NULL,
                [Serial]      VARCHAR(32) NULL,
                [Date]        VARCHAR(32) NULL,
                [Time]        VARCHAR(32) NULL,
                [Operator_ID] VARCHAR(32) NULL,
                [Patient_ID]  VARCHAR(32) NULL,
                [Cassette]    VARCHAR(32) NULL,
                [Analyte]     VARCHAR(32) NULL,
                [Result]      VARCHAR(32) NULL,
                [Temp_status] INTEGER     NULL,
                [Temp]        INTEGER     NULL,
                [Dark_count]  INTEGER     NULL,
                [Emission]    INTEGER     NULL,
                [Excitation]  INTEGER     NULL
            )
        ";

        /// <summary>
        /// Same columns as PM_DATA, except that Sample_Id replaces Patient_ID and Accepted is
        /// added.
        /// </summary>
        const string CREATE_QC_TABLE_QUERY = @"
            CREATE TABLE IF NOT EXISTS [QC_DATA](
                [Id]          INTEGER PRIMARY KEY AUTOINCREMENT,
                [Record]      INTEGER NOT NULL,
                [Serial]      VARCHAR(32) NULL,
                [Date]        VARCHAR(32) NULL,
                [Time]        VARCHAR(32) NULL,
                [Operator_ID] VARCHAR(32) NULL,
                [Sample_Id]   VARCHAR(32) NULL,
                [Cassette]    VARCHAR(32) NULL,
                [Analyte]     VARCHAR(32) NULL,
                [Result]      VARCHAR(32) NULL,
                [Accepted]    BOOLEAN     NULL,
                [Temp_status] INTEGER     NULL,
                [Temp]        INTEGER     NULL,
                [Dark_count]  INTEGER     NULL,
                [Emission]    INTEGER     NULL,
                [Excitation]  INTEGER     NULL
            )
        ";

        /// <summary>
        /// Null until ConnectDB runs, so every query method depends on ConnectDB having been called
        /// first.
        /// </summary>
        public SQLiteConnection Connection { get; private set; }

        public void ConnectDB(string sqlFilePath)
        {
            if (!File.Exists(sqlFilePath))
            {
                // Creates an empty database file, so a first run gets a file that CreateTables can
                // then fill with tables.
                SQLiteConnection.CreateFile(sqlFilePath);
            }

            Log.Info(this, "Opening DB at " + sqlFilePath);
            Connection = new SQLiteConnection("Data Source=" + sqlFilePath + ";Version=3;");
            Connection.Open();
        }

        public void DisconnectDB()
        {
            if (Connection != null)
            {
                // Closing leaves the object assigned, so the query methods would then fail on a
                // closed connection rather than a null one.
                Connection.Close();
            }
        }

        public void CreateTables()
        {
            // This method assumes a connection is already created
            using (SQLiteCommand cmd = new SQLiteCommand(Connection))
            {
                // One command object is reused: setting CommandText again replaces the statement
                // before the second execution.
                cmd.CommandText = CREATE_QC_TABLE_QUERY;
                cmd.ExecuteNonQuery();

                cmd.CommandText = CREATE_PM_TABLE_QUERY;
                cmd.ExecuteNonQuery();
            }
        }

        public bool HasRecord(string table, string deviceSerial, int recordId)
        {
            bool hasRecord = false;
            using (SQLiteCommand cmd = new SQLiteCommand(Connection))
            {
                // The table name is pasted into the SQL text, so callers pass PM_DATA or QC_DATA;
                // the serial is bound as a parameter. Example: HasRecord("QC_DATA", "S1", 7) runs
                // SELECT Id FROM QC_DATA WHERE Record = 7 AND Serial = @serial LIMIT 1.
                cmd.CommandText = string.Format("SELECT Id FROM {0} WHERE Record = {1} AND Serial = @serial LIMIT 1",
                    table,
                    recordId);
                cmd.Parameters.AddWithValue("@serial", deviceSerial);
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                    if (reader.Read())
                    {
                        // Any returned row means the record exists; LIMIT 1 stops at the first
                        // match.
                        hasRecord = true;
                    }
            }
            return hasRecord;
        }

        public void ClearRecords()
        {
            // This method assumes a connection is already created
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(Connection))
                {
                    // Only rows are removed; the tables stay, and SQLite's AUTOINCREMENT keeps
                    // counting from its last Id.
                    cmd.CommandText = "DELETE FROM PM_DATA;";
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = "DELETE FROM QC_DATA;";
                    cmd.ExecuteNonQuery();
                }

                // The two deletes are not wrapped in a transaction, so if the second one throws,
                // PM_DATA has already been emptied.
                Log.Info(this, "Deleted all measurements");
            }
            catch (Exception e)
            {
                Log.Error(this, "Measurements delete error: " + e.Message);
            }
        }

        /// <summary>
        /// Turns a string into a quoted SQL literal, or NULL when the key is absent. Example:
        /// O'Brien becomes 'O''Brien'.
        /// </summary>
        void ParseStringField(Dictionary<string, string> json_data, string json_field, Dictionary<string, string> sql_data, string sql_field)
        {
            if (json_data.ContainsKey(json_field))
            {
                string val = json_data[json_field];
                // Doubling each single quote keeps the literal closed; a null value is stored as
                // the empty string ''.
                sql_data.Add(sql_field, "'" + (val ?? "").Replace("'", "''") + "'");
            }
            else
            {
                sql_data.Add(sql_field, "NULL");
            }
        }

        /// <summary>
        /// Writes an integer literal when the text parses: "25" gives 25, while "25.5" or "" is
        /// logged and stored as NULL. Dictionary.Add throws on a repeated key, so each sql_field
        /// may be used only once per insert.
        /// </summary>
        void ParseIntegerField(Dictionary<string, string> json_data, string json_field, Dictionary<string, string> sql_data, string sql_field)
        {
            if (json_data.ContainsKey(json_field))
            {
                string val_str = json_data[json_field];

                if (int.TryParse(val_str, out int val))
                {
                    sql_data.Add(sql_field, val.ToString());
                }
                else
                {
                    Log.Error(this, "JSON field \"" + json_field + "\" value \"" + val_str + "\" is not an integer");
                    sql_data.Add(sql_field, "NULL");
                }
            }
            else
            {
                sql_data.Add(sql_field, "NULL");
            }
        }

        void ParseBooleanField(Dictionary<string, string> json_data, string json_field, Dictionary<string, string> sql_data, string sql_field)
        {
            if (json_data.ContainsKey(json_field))
            {
                string val_str = json_data[json_field];

                // Comparison is case-insensitive, so "True" and "TRUE" both map to TRUE.
                if (val_str.ToLower() == "true")
                {
                    sql_data.Add(sql_field, "TRUE");
                }
                else if (val_str.ToLower() == "false")
                {
                    sql_data.Add(sql_field, "FALSE");
                }
                else
                {
                    Log.Error(this, "JSON field \"" + json_field + "\" value \"" + val_str + "\" is not a boolean");
                    sql_data.Add(sql_field, "NULL");
                }
            }
            else
            {
                sql_data.Add(sql_field, "NULL");
            }
        }

        /// <summary>
        /// Maps high, low and normal to 1, -1 and 0, matching case exactly. Unlike the other
        /// helpers, an absent key adds nothing, so Temp_status is left out of the INSERT and takes
        /// its column default of NULL.
        /// </summary>
        void ParseTempStatus(Dictionary<string, string> json_data, string json_field, Dictionary<string, string> sql_data, string sql_field)
        {
            if (json_data.ContainsKey(json_field))
            {
                if (json_data[json_field] == "high")
                {
                    sql_data.Add(sql_field, "1");
                }
                else if (json_data[json_field] == "low")
                {
                    sql_data.Add(sql_field, "-1");
                }
                else if (json_data[json_field] == "normal")
                {
                    sql_data.Add(sql_field, "0");
                }
                else
                {
                    Log.Error(this, "JSON field \"" + json_field + "\" value \"" + json_data[json_field] + "\" is not a temperature status");
                    sql_data.Add(sql_field, "NULL");
                }
            }
        }

        /// <summary>
        /// Returns true when the row was inserted, false when the SQL step failed.
        /// </summary>
        public bool AddMeasurementData(string deviceSerial, bool is_qc, Dictionary<string, string> json)
        {
            Dictionary<string, string> sqlMapping = new Dictionary<string, string>();
            string table = is_qc ? "QC_DATA" : "PM_DATA";

            // Adds the derived date and time keys to the caller's own dictionary. The input must
            // not already hold date or time, because Add would then throw, and this step runs
            // outside the try block.
            if (json.ContainsKey("datetime") && json["datetime"].Contains("T"))
            {
                // The text before the first T becomes date and the text after it becomes time; any
                // later T-separated pieces are ignored.
                string[] splits = json["datetime"].Split('T');
                json.Add("date", splits[0]);
                json.Add("time", splits[1]);
            }

            // Serial is the only column always given a quoted value, even when deviceSerial is
            // null.
            sqlMapping.Add("Serial", "'" + (deviceSerial ?? "").Replace("'", "''") + "'");
            // Record is written as a quoted string, and the column's INTEGER affinity stores '42'
            // as 42. A missing id gives NULL, which breaks the NOT NULL rule, so the insert fails
            // and returns false.
            ParseStringField(json, "id", sqlMapping, "Record");
            ParseStringField(json, "date", sqlMapping, "Date");
            ParseStringField(json, "time", sqlMapping, "Time");
            ParseStringField(json, "operator_id", sqlMapping, "Operator_ID");
            ParseStringField(json, "kit_id", sqlMapping, "Cassette");
            ParseStringField(json, "analyte", sqlMapping, "Analyte");
            ParseStringField(json, "value", sqlMapping, "Result");

            ParseTempStatus(json, "temp_status", sqlMapping, "Temp_status");
            ParseIntegerField(json, "temperature", sqlMapping, "Temp");
            ParseIntegerField(json, "dc_emission", sqlMapping, "Dark_count");
            ParseIntegerField(json, "emission", sqlMapping, "Emission");
            ParseIntegerField(json, "excitation", sqlMapping, "Excitation");

            // Each table gets only its own extra columns, so the column list always matches the
            // chosen table.
            if (is_qc)
            {
                ParseStringField(json, "sample_id", sqlMapping, "Sample_ID");
                ParseBooleanField(json, "accepted", sqlMapping, "Accepted");
            }
            else
            {
                ParseStringField(json, "patient_id", sqlMapping, "Patient_ID");
            }

            // This method assumes a connection is already created
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(Connection))
                {
                    // Keys and Values of one dictionary enumerate in matching order, so each
                    // column lines up with its literal. Example: INSERT INTO PM_DATA (Serial,
                    // Record, ...) VALUES ('S1', '42', ...).
                    cmd.CommandText = "INSERT INTO " + table + " (" +
                        string.Join(", ", sqlMapping.Keys) +
                        ") VALUES (" +
                        string.Join(", ", sqlMapping.Values) +
                        ")";
                    cmd.ExecuteNonQuery();
                }
                // Record is always present because ParseStringField adds it even when the id is
                // missing.
                Log.Debug(this, "Inserted new measurement " + sqlMapping["Record"]);
                return true;
            }
            catch (Exception e)
            {
                Log.Error(this, "Measurement SQL insert error: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// On success dataSet holds all measurements; on failure it is set to null and false is
        /// returned.
        /// </summary>
        public bool QueryMeasurements(out DataSet dataSet)
        {
            // This method assumes a connection is already created
            try
            {
                dataSet = new DataSet();

                using (SQLiteCommand command = new SQLiteCommand(Connection))
                {
                    //  For Patient
                    command.CommandText = "SELECT " +
                                             "Record AS Id, " +
                                             "Patient_ID, " +
                                             "'' AS Sample_ID, " +
                                             "Operator_ID, " +
                                             "Cassette AS Kit_Lot, " +
                                             "Analyte, " +
                                             "Result, " +
                                             "Time, " +
                                             "Date, " +
                                             "Temp_status, " +
                                             "'false' AS Is_QC, " +
                                             "Serial AS Device " +
                                           "FROM PM_DATA";
                    command.CommandType = CommandType.Text;
                    SQLiteDataAdapter da = new SQLiteDataAdapter(command);
                    da.Fill(dataSet, "Patient ID");
                }

                using (SQLiteCommand command = new SQLiteCommand(Connection))
                {
                    //  For QC
                    command.CommandText = "SELECT " +
                                             "Record AS Id, " +
                                             "Sample_ID, " +
                                             "Operator_ID, " +
                                             "Cassette AS Kit_Lot, " +
                                             "Analyte, " +
                                             "Result, " +
                                             "Time, " +
                                             "Date, " +
                                             "Temp_status, " +
                                             "'true' AS Is_QC, " +
                                             "Serial AS Device, " +
                                             "Accepted " +
                                           "FROM QC_DATA";
                    command.CommandType = CommandType.Text;
                    SQLiteDataAdapter da = new SQLiteDataAdapter(command);
                    // Both fills target the table named "Patient ID", so QC rows are appended to
                    // the same DataTable, and the Accepted column added here stays null for
                    // patient rows.
                    da.Fill(dataSet, "Patient ID");
                }

                return true;
            }
            catch (Exception e)
            {
                Log.Error(this, "Measurements query error: " + e.Message);
                dataSet = null;
                return false;
            }
        }
    }
}
