using System;
using System.IO;
using Microsoft.Data.Sqlite;
using Xunit;

namespace sqlrunner.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own SQLite file under
        /// the temp directory.
        /// </summary>
        private readonly string connection = "Data Source=" + Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");

        private string Run(params string[] args)
        {
            var output = new StringWriter();
            // Standard output is redirected so the text that Main prints can be returned and
            // compared exactly.
            Console.SetOut(output);
            Program.Main(args);
            return output.ToString();
        }

        /// <summary>
        /// Checks that Execute leaves the connection closed even when the command throws.
        /// </summary>
        private void AssertClosedAfterFailure(string sql, bool isQuery)
        {
            var db = new SqliteConnection(connection);
            Assert.Throws<SqliteException>(() => Program.Execute(db, new SqliteCommand(sql), isQuery));
            Assert.Equal(System.Data.ConnectionState.Closed, db.State);
        }

        [Fact]
        public void NonQueryPrintsRowsAffected()
        {
            Assert.Equal("{ \"rowsAffected\": 0}\n", Run(connection, "CREATE TABLE t (a TEXT)"));
            Assert.Equal("{ \"rowsAffected\": 2}\n", Run(connection, "INSERT INTO t VALUES ('x'), ('y')"));
            AssertClosedAfterFailure("INSERT INTO missing VALUES (1)", false);
        }

        [Fact]
        public void QueryPrintsRowsAsJson()
        {
            Run(connection, "CREATE TABLE t (name TEXT, age INTEGER)");
            Run(connection, "INSERT INTO t VALUES ('Ann \"A\"', 31), ('Bob', NULL)");
            Assert.Equal(
                "[\n  { \"name\": \"Ann \\\"A\\\"\",  \"age\": \"31\" },\n  { \"name\": \"Bob\",  \"age\": \"\" }\n]\n",
                Run(connection, "SELECT name, age FROM t", "--query"));
            // SQLite raises an integer-overflow error for abs of the smallest 64-bit value, so the
            // query fails while rows are being read.
            AssertClosedAfterFailure("SELECT abs(-9223372036854775807 - 1)", true);
        }

        [Fact]
        public void EscapesValuesAndNamesAndPrintsBracketsForNoRows()
        {
            // The backslash, newline, tab and control character are escaped, and the doubled quote
            // in the alias gives a column named n"m.
            Assert.Equal(
                "[\n  { \"n\\\"m\": \"a\\\\\\n\\t\\u0001\" }\n]\n",
                Run(connection, "SELECT 'a\\' || char(10) || char(9) || char(1) AS \"n\"\"m\"", "--query"));
            // A query with no rows still prints both brackets, with an empty line between them.
            Assert.Equal("[\n\n]\n", Run(connection, "SELECT 1 WHERE 0", "--query"));
        }
    }
}
