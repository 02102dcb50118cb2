/*
 * Runs SqlHelper's calls against a Python server that the StandIn fixture starts once for the
 * whole test class. StandIn deletes tests.db first, so the tests never see tables from an earlier
 * run. The constructor waits for the server's first output line, and Dispose kills the process.
 * Each test checks the values that a call returns, and one test checks what is written to log.txt.
 */
using System.Data.SqlClient;
using System.Diagnostics;
using Xunit;
using static SOLRAZO.PrintNameTag.Business.SqlHelper;

namespace SOLRAZO.PrintNameTag.Business.Tests
{
    /// <summary>Runs stubs/sqlserver.py, with a new database, on SqlHelper.SqlConnection's port.</summary>
    public sealed class StandIn : IDisposable
    {
        private readonly Process server;

        public StandIn()
        {
            File.Delete("tests.db");
            // The port is the second piece after splitting on commas and semicolons; for a
            // connection string starting "Server=host,1433;" that piece is "1433".
            server = Process.Start(new ProcessStartInfo("python3", "../../../../stubs/sqlserver.py tests.db " + SqlHelper.SqlConnection.Split(',', ';')[1]) { RedirectStandardOutput = true });
            // Blocks until the server prints a line, so no test connects before then.
            server.StandardOutput.ReadLine();
        }

        public void Dispose() { server.Kill(); }
    }

    public class SqlHelperTests : IClassFixture<StandIn>
    {
        private readonly string conn = SqlHelper.SqlConnection;

        private readonly SqlParameter[] n = { new SqlParameter("@N", 2) };

        /// <summary>
        /// Runs before every test; CREATE OR ALTER lets it repeat without failing.
        /// </summary>
        public SqlHelperTests() { ExecuteNonQuery("CREATE OR ALTER PROCEDURE Twice @N INT AS SELECT @N UNION ALL SELECT @N * 2", conn); }

        [Fact]
        public void NonQueryWithParameters()
        {
            Assert.Equal(1, ExecuteNonQuery("CREATE TABLE Tag (N INT); INSERT INTO Tag VALUES (@N)", n, conn));
            // Empty command text is expected to give 0, not an exception.
            Assert.Equal(0, ExecuteNonQuery("", null, conn));
            // The overload taking parameters passes the SqlException on to the caller.
            Assert.Throws<SqlException>(() => ExecuteNonQuery("INSERT INTO Missing VALUES (1)", null, conn));
        }

        [Fact]
        public void NonQueryLogsFailures()
        {
            File.Delete("log.txt");
            // Two rows are inserted, so the count is 2.
            Assert.Equal(2, ExecuteNonQuery("CREATE TABLE Badge (N INT); INSERT INTO Badge VALUES (1), (2)", conn));
            // The overload without parameters gives 0 for a failing statement instead of throwing.
            Assert.Equal(0, ExecuteNonQuery("DELETE FROM Missing", conn));
            // The (.|\n)* lets the pattern span lines.
            Assert.Matches("ERROR .*no such table(.|\n)*INFO DELETE FROM Missing", File.ReadAllText("log.txt"));
        }

        [Fact]
        public void Scalar()
        {
            Assert.Equal(2, ExecuteScalar("Twice", n, conn));
            Assert.Equal("a", ExecuteScalar("SELECT 'a'", conn));
        }

        [Fact]
        public void DataTableAndDataSet()
        {
            // Plain CREATE works only because tests.db starts empty for each run of the class.
            ExecuteNonQuery("CREATE PROCEDURE Pair AS SELECT 'a'; SELECT 2", conn);
            // Tables[1] holds the second result set, SELECT 2.
            Assert.Equal(2, ExecuteDataSet("Pair", null, conn).Tables[1].Rows[0][0]);
            foreach (var table in new[] { ExecuteDataTable("Pair", null, conn), ExecuteDataTable("Pair", conn), ExecuteDataTable("SELECT 'a'", conn) })
                Assert.Equal("a", table.Rows[0][0]);
        }

        [Fact]
        public void DataReader()
        {
            foreach (SqlDataReader reader in new[] { ExecuteDataReader("SELECT 2 UNION SELECT 4", conn), ExecuteDataReader("Twice", n, conn) })
                using (reader)
                    Assert.True(reader.Read() && reader.GetInt32(0) == 2 && reader.Read() && reader.GetInt32(0) == 4 && !reader.Read());
            // Each Close must release its connection, or the last open would wait for a pooled
            // one.
            for (int i = 0; i <= 100; i++) // past the pool's 100
                ExecuteDataReader("SELECT 1", conn).Close();
        }
    }
}
