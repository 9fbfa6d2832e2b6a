/*
 * Drives the program through its JSON protocol, with a fresh Wrapper for each test, to check the
 * database actions. Select unwraps ExecuteSelectQuery, whose Success is JSON text holding a
 * results array of row objects. The tests cover the default tables and settings, inserted ids and
 * SQL errors, an export and import round trip, and that a failed command reaches the log file
 * while a successful one does not.
 */
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RalviVan.Wrapper.Tests
{
    public class DatabaseTests
    {
        private static JToken Select(Wrapper wrapper, string query)
        {
            // Success is itself JSON text, so it is parsed a second time to reach results.
            return JObject.Parse((string)wrapper.Ask("ExecuteSelectQuery", new { query })["Success"])["results"];
        }

        [Fact]
        public void StartCreatesTheDatabaseWithItsDefaultsAndExitsWhenInputEnds()
        {
            using var wrapper = new Wrapper();
            // group_concat over the ordered subquery gives "configurations,settings" only when
            // both tables exist.
            Assert.Equal("configurations,settings", (string)Select(wrapper, "SELECT group_concat(name) AS names FROM (SELECT name FROM sqlite_master WHERE type = 'table' AND name IN ('configurations', 'settings') ORDER BY name)")[0]["names"]);
            // The two default settings rows in key order; every value comes back as a string.
            Assert.Equal("[{\"key\":\"showSerialNumberPopup\",\"value\":\"1\"},{\"key\":\"userLang\",\"value\":\"en\"}]",
                Select(wrapper, "SELECT * FROM settings ORDER BY key").ToString(Newtonsoft.Json.Formatting.None));
            // A new database is expected to carry this user_version.
            Assert.Equal("20201201", (string)Select(wrapper, "PRAGMA user_version")[0]["user_version"]);
            // Close ends the input so that the program exits; the database file is checked only
            // after that.
            wrapper.Close();
            Assert.True(File.Exists(Path.Combine(wrapper.Folder, "Database", "database.sqlite")));
        }

        [Fact]
        public void SqlCommandsAnswerRowsIdsAndErrors()
        {
            using var wrapper = new Wrapper();
            var insert = new { query = "INSERT INTO configurations (ModelID, ConfigurationName) VALUES (7, 'first')", tableName = "configurations" };
            // Each insert answers the new row id, 1 and then 2, so the next auto-increment id is
            // 3.
            Assert.Equal("1", (string)wrapper.Ask("ExecuteInsertQuery", insert)["Success"]);
            Assert.Equal("2", (string)wrapper.Ask("ExecuteInsertQuery", insert)["Success"]);
            Assert.Equal("3", (string)wrapper.Ask("GetNextAutoIncrementID", new { tableName = "configurations" })["Success"]);
            // A statement that is not a select answers an empty Success.
            Assert.Equal("", (string)wrapper.Ask("ExecuteQuery", new { query = "UPDATE configurations SET Description = 'changed' WHERE ID = 2" })["Success"]);
            JToken rows = Select(wrapper, "SELECT ID, ModelID, Description FROM configurations ORDER BY ID");
            // Every value comes back as a string, and a NULL column comes back as the text "null".
            Assert.Equal("[{\"ID\":\"1\",\"ModelID\":\"7\",\"Description\":\"null\"},{\"ID\":\"2\",\"ModelID\":\"7\",\"Description\":\"changed\"}]",
                rows.ToString(Newtonsoft.Json.Formatting.None));
            // Quotes, a backslash and a newline (char(10)) must come back unchanged through the
            // JSON answer.
            wrapper.Ask("ExecuteQuery", new { query = "UPDATE configurations SET ConfigurationData = '{\"a\": \"b\\c\"}' || char(10) WHERE ID = 1" });
            Assert.Equal("{\"a\": \"b\\c\"}\n", (string)Select(wrapper, "SELECT ConfigurationData FROM configurations WHERE ID = 1")[0]["ConfigurationData"]);

            // A failing query leaves Success null and carries SQLite's message.
            JToken error = wrapper.Ask("ExecuteSelectQuery", new { query = "SELECT * FROM nothere" });
            Assert.Null((string)error["Success"]);
            Assert.Contains("no such table: nothere", (string)error["ErrorMessage"]);
        }

        [Fact]
        public void ExportThenImportRestoresTheDatabase()
        {
            using var wrapper = new Wrapper();
            string copy = Path.Combine(wrapper.Folder, "copy.sqlite");
            // The export is taken with 'it', the value is changed to 'de', then the import brings
            // 'it' back, which shows that the import replaces the live data.
            wrapper.Ask("ExecuteQuery", new { query = "UPDATE settings SET value = 'it' WHERE key = 'userLang'" });
            Assert.Equal("Database Copiato", (string)wrapper.Ask("ExportDatabase", new { path = copy })["Success"]);
            wrapper.Ask("ExecuteQuery", new { query = "UPDATE settings SET value = 'de' WHERE key = 'userLang'" });
            Assert.Equal("Database Importato", (string)wrapper.Ask("ImportDatabase", new { path = copy })["Success"]);
            Assert.Equal("it", (string)Select(wrapper, "SELECT value FROM settings WHERE key = 'userLang'")[0]["value"]);

            // A missing source file or a target folder that cannot be reached each gives a fixed
            // message instead of the exception text.
            Assert.Equal("Errore import database", (string)wrapper.Ask("ImportDatabase", new { path = Path.Combine(wrapper.Folder, "missing.sqlite") })["ErrorMessage"]);
            Assert.Equal("Errore salvataggio database", (string)wrapper.Ask("ExportDatabase", new { path = Path.Combine(wrapper.Folder, "no", "such", "folder.sqlite") })["ErrorMessage"]);
        }

        [Fact]
        public void FailedCommandIsWrittenToTheLog()
        {
            using var wrapper = new Wrapper();
            // The failed command is logged with its action as the title and SQLite's message; the
            // successful command that follows must not appear in the log.
            wrapper.Ask("ExecuteQuery", new { query = "DELETE FROM nothere" });
            wrapper.Ask("GetCurrentVersionInfo");
            // Closing lets the program write its last log entries before it exits, so the file is
            // complete when it is read.
            wrapper.Close();
            string log = File.ReadAllText(Path.Combine(wrapper.Folder, "wrapper.log"));
            Assert.Contains("TITLE         : ExecuteQuery", log);
            Assert.Contains("no such table: nothere", log);
            Assert.DoesNotContain("GetCurrentVersionInfo", log);
        }
    }
}
