/*
 * Stores the application's data in one SQLite file at Constants.SQLiteFullPath, creates and
 * upgrades its schema on first use, and runs SQL for callers. Callers can use the typed methods or
 * DoQuery, which takes a JSON request. Every operation opens its own connection and disposes it
 * before returning, so no connection or transaction is shared between calls. The single instance
 * comes from GetInstance, whose first call runs Init; Init creates the file if needed and then
 * runs CheckIntegrityDb, and ImportDatabase runs that check again after replacing the file. SELECT
 * results are turned into JSON text by hand, and GetFieldValue decides how each column value is
 * written.
 */
using RalviVan.Wrapper.Utils;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Text;
using System.Threading;

namespace RalviVan.Wrapper.Manager
{
    public class Database
    {
        #region Privates

        /// <summary>
        /// Created on the first GetInstance call. The constructor's Init touches the disk, so that
        /// first call pays for creating the file and checking the schema.
        /// </summary>
        private static Database instance = null;

        #endregion

        #region Constructors

        /// <summary>
        /// Private, so GetInstance is the only way to get the object, and the object has run Init
        /// before anyone uses it.
        /// </summary>
        private Database()
        {
            Init();
        }

        // Metodo che ritorna l'istanza corrente
        internal static Database GetInstance()
        {
            if (instance == null)
            {
                instance = new Database();
            }
            return instance;
        }

        #endregion

        #region Public Constants
        /// <summary>
        /// Names of the actions DoQuery recognizes. DoQuery does not read this list; it searches
        /// the request text for the same strings.
        /// </summary>
        public static readonly List<string> AvailableDatabaseActions = new List<string>()
        {
            "ExecuteSelectQuery",
            "ExecuteInsertQuery",
            "ExecuteQuery",
            "GetNextAutoIncrementID"
        };
        #endregion

        #region Private Constants
        //DB Versions
        private readonly int DBVersion_20201201 = 20201201;
            private readonly int DBVersion_LATEST = 20201201;
        #endregion


        #region General Method
        /// <summary>
        /// The request is JSON text whose first property holds an object with a query field and,
        /// optionally, tableName. The action is picked by searching the whole request text for an
        /// action name, checked in the order below, so the first branch that matches wins. Returns
        /// the SELECT JSON, the inserted row's first column, the next autoincrement value, or an
        /// empty string.
        /// </summary>
        public string DoQuery(string query, string tableName = "")
        {
            StringBuilder result = new StringBuilder();
            string resultString = "";

            // A new connection is opened for every request and disposed by the using block, even
            // when a branch throws.
            using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + Constants.SQLiteFullPath + ";Version=3"))
            {
                connection.Open();
                // GetQueryText runs before any branch. It may fill tableName from the request when
                // the caller passed none, and the insert and sequence branches then use that name.
                using (SQLiteCommand command = new SQLiteCommand(GetQueryText(query, ref tableName), connection))
                {
                    if (query.IndexOf("ExecuteSelectQuery") >= 0)  //Gestisco la SELECT
                    {
                        // Output looks like {"results":[{...},{...}]}, and every value, numbers
                        // included, is put in double quotes.
                        result.Append("{\"results\":[");
                        int iRow = 0;
                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                result.Append("{");
                                for (int i = 0; i < reader.FieldCount; i++)
                                {   //work around x HELL System.Convert.IsDBNull(reader[i]) ;) xYES IT'S sHIT... x
                                    // Reading the column is wrapped in a try, so a value the
                                    // provider can't convert is written as the text null instead
                                    // of failing the whole query.
                                    bool isNull = false;
                                    object obj;
                                    try
                                    {
                                        obj = reader[i];
                                        isNull = Convert.IsDBNull(reader[i]);
                                    }
                                    catch (Exception)
                                    {
                                        obj = "null";
                                    }

                                    // Each column becomes "name": "value". A NULL column comes
                                    // back from GetFieldValue as null and is quoted too, e.g.
                                    // "Description": "null".
                                    result.Append("\"" + reader.GetName(i) + "\": \"" + GetFieldValue(obj, isNull, reader.GetFieldType(i)) + "\"");
                                    if (i < reader.FieldCount - 1) result.Append(",");
                                }
                                result.Append("},");
                                iRow++;
                            }
                            // Each row ended with "},", so the last comma is cut before the array
                            // is closed. With no rows nothing is cut, and the result is
                            // {"results":[]}.
                            if (iRow > 0)
                            {
                                resultString = result.ToString();
                                result.Clear().Append(resultString.Substring(0, resultString.Length - 1));
                            }
                        }
                        resultString = result.ToString() + "]}";
                    }
                    else if (query.IndexOf("ExecuteInsertQuery") >= 0)
                    {
                        // After the insert, the same command is reused to read the row with the
                        // highest ID. Only that row's first column is returned, which for the
                        // configurations table is ID. Without a tableName the result stays empty.
                        command.ExecuteNonQuery();
                        if (!string.IsNullOrEmpty(tableName))
                        {
                            command.CommandText = "SELECT * FROM " + tableName + " ORDER BY ID DESC LIMIT 1;"; //take last entry of column ID
                            using (SQLiteDataReader reader = command.ExecuteReader())
                                while (reader.Read())
                                    if (reader.FieldCount > 0)
                                    {
                                        object obj;
                                        bool isNull = false;
                                        try
                                        {
                                            obj = reader[0];
                                            isNull = Convert.IsDBNull(reader[0]);
                                        }
                                        catch(Exception)
                                        {
                                            obj = "null";
                                        }
                                        resultString = GetFieldValue(obj, isNull, reader.GetFieldType(0)).ToString();
                                    }
                        }

                    }
                    else if (query.IndexOf("ExecuteQuery") >= 0)
                    {
                        command.ExecuteNonQuery();
                        resultString = "";
                    }
                    else if(query.IndexOf("GetNextAutoIncrementID") >= 0)
                    {
                        // SQLite keeps the last AUTOINCREMENT value per table in SQLITE_SEQUENCE.
                        // A table with no row there has never issued an ID, so ExecuteScalar gives
                        // null and the answer stays "1". Example: seq 41 gives "42". The SQL text
                        // from the request is replaced and not run in this branch.
                        command.CommandText = "SELECT seq FROM SQLITE_SEQUENCE WHERE name=@name;";
                        command.Parameters.AddWithValue("@name", tableName);
                        resultString = "1";
                        var ret = command.ExecuteScalar();
                        if(ret != null)
                        {
                            resultString = (int.Parse(ret?.ToString()??"") + 1).ToString();
                        }
                    }
                    else
                    {
                        // Reached when the request names no known action. The using blocks still
                        // dispose the command and connection.
                        throw new NotImplementedException("[throw new NotImplementedException] => This database function doesn't exist");
                    }
                    connection.Close();
                }
                return resultString;
            }
        }

        /// <summary>
        /// Reads parsed.First.First, the value of the request's first property, as in
        /// {"ExecuteSelectQuery":{"query":"SELECT ..."}}. Text that is not valid JSON throws out of
        /// DoQuery before any SQL runs.
        /// </summary>
        private string GetQueryText(string inputString, ref string tableName)
        {
            //first
            JObject parsed = JObject.Parse(inputString);
            // A tableName passed by the caller takes precedence. The request's own tableName is
            // read only when none was given, and a failure to read it is silently ignored.
            if(string.IsNullOrEmpty(tableName) && inputString.IndexOf("tableName") >= 0)
            {
                try { tableName = parsed.First.First["tableName"].ToString(); } catch (Exception) { };
            }
            // Without a query field the command text is empty.
            if (parsed.First.First["query"] == null)
            {
                return "";
            }
            else
            {
                return parsed.First.First["query"].ToString();
            }
        }

        /// <summary>
        /// Produces the text placed between quotes in the JSON. Booleans become 1 or 0, integer and
        /// floating types pass through unchanged, and strings are JSON-escaped. Any other type,
        /// like a NULL column, stays "null". If a cast throws, the exception message becomes the
        /// value.
        /// </summary>
        private object GetFieldValue(object inputObj, bool isColumnNull, Type fieldType)
        {
            object result = "null";
            try
            {
                if (!isColumnNull)
                {
                    if (fieldType == typeof(Boolean))
                    {
                        result = ((bool)inputObj) ? 1 : 0;
                    }
                    else if (fieldType == typeof(int) ||
                         fieldType == typeof(short) ||
                         fieldType == typeof(long) ||
                         fieldType == typeof(float) ||
                         fieldType == typeof(double))
                    {
                        result = inputObj;
                    }
                    else if (fieldType == typeof(string))
                    {
                        // JsonConvert.ToString returns the string quoted and escaped. The range
                        // drops the outer quotes because the caller adds its own: the text a"b
                        // becomes a\"b.
                        result = Newtonsoft.Json.JsonConvert.ToString(inputObj.ToString())[1..^1];
                    }
                }
            }
            catch(Exception e)
            {
                result = e.Message;
            }
            return result;
        }

        #endregion

        #region Database Manipulation

        /// <summary>
        /// Same insert-then-read-back steps as DoQuery's insert branch, but the table is passed
        /// directly. Returns true only when a row came back, with its first column in result.
        /// result is set to null first, so any false return, including a failed insert, leaves it
        /// null.
        /// </summary>
        public bool ExecuteInsertQuery(string query, string table, ref string result)
        {
            try
            {
                bool queryResult = false;
                result = null;

                using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + Constants.SQLiteFullPath + ";Version=3"))
                {
                    connection.Open();
                    using (SQLiteCommand command = new SQLiteCommand(query, connection))
                    {
                        command.ExecuteNonQuery();

                        command.CommandText = "SELECT * FROM " + table + " ORDER BY ID DESC LIMIT 1;"; //take last entry of column ID
                        using (SQLiteDataReader reader = command.ExecuteReader())
                            while (reader.Read())
                                if (reader.FieldCount > 0)
                                {
                                    object obj;
                                    bool isNull = false;
                                    try
                                    {
                                        obj = reader[0];
                                        isNull = Convert.IsDBNull(reader[0]);
                                    }
                                    catch (Exception)
                                    {
                                        obj = "null";
                                    }
                                    result = GetFieldValue(obj, isNull, reader.GetFieldType(0)).ToString();
                                    queryResult = true;
                                }
                                else
                                {
                                    queryResult = false;
                                }
                    }
                }
                return queryResult;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Runs one or more statements as a single command and reports only whether they threw.
        /// CheckIntegrityDb relies on this for its multi-statement scripts.
        /// </summary>
        public bool ExecuteQuery(string query)
        {
            try
            {
                using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + Constants.SQLiteFullPath + ";Version=3"))
                {
                    connection.Open();
                    using (SQLiteCommand command = new SQLiteCommand(query, connection))
                    {
                        command.ExecuteNonQuery();
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Builds the same JSON as DoQuery's SELECT branch. Any exception returns false, and result
        /// is written only after all rows have been read.
        /// </summary>
        public bool ExecuteSelectQuery(string query, ref string result)
        {
            try
            {
                StringBuilder data = new StringBuilder();
                data.Append("{\"results\":[");
                int iRow = 0;
                using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + Constants.SQLiteFullPath + ";Version=3"))
                {
                    connection.Open();
                    using (SQLiteCommand command = new SQLiteCommand(query, connection))
                    {
                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                data.Append("{");
                                for (int i = 0; i < reader.FieldCount; i++)
                                {   //work around x HELL System.Convert.IsDBNull(reader[i]) ;) xYES IT'S sHIT... x
                                    object obj;
                                    bool isNull = false;
                                    try
                                    {
                                        obj = reader[i];
                                        isNull = Convert.IsDBNull(reader[i]);
                                    }
                                    catch (Exception)
                                    {
                                        obj = "null";
                                    }

                                    data.Append("\"" + reader.GetName(i) + "\": \"" + GetFieldValue(obj, isNull, reader.GetFieldType(i)) + "\"");
                                    if (i < reader.FieldCount - 1) data.Append(",");
                                }
                                data.Append("},");
                                iRow++;
                            }
                        }
                    }
                    if (iRow > 0)
                    {
                        result = data.ToString();
                        data.Clear().Append(result.Substring(0, result.Length - 1));
                    }
                }
                result = data.ToString() + "]}";
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Overwrites the database file with the file at the request's path, then runs
        /// CheckIntegrityDb again so an older file gets the current tables and migrations. A
        /// missing path key throws before the try, so the exception reaches the caller instead of
        /// being reported in result.
        /// </summary>
        internal void ImportDatabase(ref QueryCallback result, JObject parsedJson)
        {
            string path = parsedJson["path"].ToString();
	        try
	        {
                File.Copy(path, Constants.SQLiteFullPath, true);
                Thread.Sleep(500);
                CheckIntegrityDb();
                result.Success = "Database Importato";
	        }
	        catch (Exception)
	        {
                result.SetError(QueryCallback.CodeEnum.Error, "Errore import database");
	        }
        }

        /// <summary>
        /// Copies the live database file to the request's path, replacing any file already there.
        /// </summary>
        internal void ExportDatabase(ref QueryCallback result, JObject parsedJson)
        {
            string path = parsedJson["path"].ToString();
	        try
	        {
                File.Copy(Constants.SQLiteFullPath, path, true);
                result.Success = "Database Copiato";
            }
	        catch (Exception)
	        {
                result.SetError(QueryCallback.CodeEnum.Error, "Errore salvataggio database");
	        }
        }

        /// <summary>
        /// Same lookup as DoQuery's sequence branch. result is set to "1" first, so both a table
        /// without a sequence row and a failed query leave it at 1; only the return value tells the
        /// two apart.
        /// </summary>
        public bool GetNextAutoIncrementID(string tableName, ref string result)
        {
            try
            {
                result = "1";
                using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + Constants.SQLiteFullPath + ";Version=3"))
                {
                    connection.Open();
                    using (SQLiteCommand command = new SQLiteCommand("SELECT seq FROM SQLITE_SEQUENCE WHERE name=@name;", connection))
                    {
                        command.Parameters.AddWithValue("@name", tableName);
                        var ret = command.ExecuteScalar();
                        if(ret != null)
                        {
                            result = (Convert.ToInt64(ret) + 1).ToString();
                        }
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        #endregion

        #region Initializers

        /// <summary>
        /// When the file is missing, creates the folder and an empty file. The schema check then
        /// runs in every case, and on an empty file it creates the tables.
        /// </summary>
        private void Init()
        {
            if (!File.Exists(Constants.SQLiteFullPath))
            {
                //Attempt to create the database if doesn't exists, alert if it fails
                Console.WriteLine("Can't open database\nAttempting to create a new one.. ");
                Directory.CreateDirectory(Constants.SQLitePath);
                SQLiteConnection.CreateFile(Constants.SQLiteFullPath);
                Console.WriteLine("Succesfully created.");
            }
            //Verify my lord
            CheckIntegrityDb();
        }

        //NON TOCCARE SE NON SAI QUELLO CHE FAI
        private void CheckIntegrityDb()
        {
            // Only the two creation scripts below feed this flag, and it decides whether
            // user_version is raised to DBVersion_LATEST.
            bool result = true;
            
            string res = string.Empty;
            int dbVersion = 0;
            //read the stored user_version of the database
            try
            {
                this.ExecuteSelectQuery("PRAGMA user_version;", ref res);
                // ExecuteSelectQuery returns {"results":[{"user_version": "20201201"}]}, where the
                // value starts at index 30, so an eight-digit version is cut out directly. A fresh
                // file has user_version 0, which leaves too few characters; Substring throws, and
                // the catch sets the version to 0.
                dbVersion = int.Parse(res.Substring(30, 8));
            }
            catch (Exception)
            {
                //Catch exception -> database is v1 (first version)
                dbVersion = 0;
            }


            #region creation script
            // IF NOT EXISTS makes this a no-op on a database that already has the tables.
            result = result && this.ExecuteQuery(
                @" 
CREATE TABLE IF NOT EXISTS configurations ( 
					ID Integer PRIMARY KEY AUTOINCREMENT, 
					ModelID Integer NOT NULL, 
					ConfigurationName Text, 
					Description Text, 
					ConfigurationData Text 
				);

CREATE TABLE IF NOT EXISTS settings (
					key Text PRIMARY KEY,
					value Text NOT NULL
				);
");
            // INSERT OR IGNORE adds each default setting only when its key is absent, so values
            // already stored are kept.
            result = result && this.ExecuteQuery(@"
INSERT OR IGNORE INTO 
    settings (key, value) 
VALUES ('userLang', 'en');

INSERT OR IGNORE INTO 
    settings (key, value) 
VALUES 
    ('showSerialNumberPopup', 1);
");
            #endregion

            //addcolumnifnotexists x TO UPDATE DB FROM SCRATCH
            if(dbVersion < DBVersion_20201201)
            {
                // For databases below this version, rebuilds settings from a temporary copy inside
                // a transaction and then sets userLang to en. This script's return value is not
                // added to result.
                this.ExecuteQuery(
@"
BEGIN TRANSACTION;
CREATE TEMPORARY TABLE settings_backup(key Text PRIMARY KEY,value Text NOT NULL);
INSERT INTO settings_backup SELECT [key],value FROM settings;
DROP TABLE settings;
CREATE TABLE settings(key Text PRIMARY KEY,value Text NOT NULL);
INSERT INTO settings SELECT [key],value FROM settings_backup;
DROP TABLE settings_backup;
COMMIT;

UPDATE settings
SET value = 'en' 
WHERE [key] = 'userLang';
");

            }

            // Raising user_version here stops the migration above from running again on the next
            // start.
            if (result)
            {
                this.ExecuteQuery($"PRAGMA user_version = {DBVersion_LATEST};");
            }
            Console.WriteLine("DB opened\n");
        }
        
        #endregion
    }
}
