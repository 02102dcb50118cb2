using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using Xunit;
using static SOLRAZO.PrintNameTag.Business.SqlHelper;

namespace SOLRAZO.PrintNameTag.Business.Tests
{
    /// <summary>Starts stubs/sqlserver.py with a fresh database on SqlHelper.SqlConnection's port.</summary>
    public sealed class StandIn : IDisposable
    {
        private readonly Process server;

        public StandIn()
        {
            string port = SqlHelper.SqlConnection.Split(',', ';')[1];
            File.Delete("tests.db");
            server = Process.Start("python3", "../../../../stubs/sqlserver.py tests.db " + port);
            for (int i = 0; ; i++)
                try { new TcpClient("127.0.0.1", int.Parse(port)).Dispose(); return; }
                catch (SocketException) when (i < 100) { System.Threading.Thread.Sleep(100); }
        }

        public void Dispose() { server.Kill(); }
    }

    public class SqlHelperTests : IClassFixture<StandIn>
    {
        private readonly string conn = SqlHelper.SqlConnection;

        private static SqlParameter[] N(int value) { return new[] { new SqlParameter("@N", value) }; }

        [Fact]
        public void NonQueryWithParameters()
        {
            Assert.Equal(1, ExecuteNonQuery("CREATE TABLE Tag (N INT); INSERT INTO Tag VALUES (@N)", N(1), conn));
            Assert.Equal(0, ExecuteNonQuery("", null, conn));
            Assert.Throws<SqlException>(() => ExecuteNonQuery("INSERT INTO Missing VALUES (@N)", N(1), conn));
        }

        [Fact]
        public void NonQueryLogsFailures()
        {
            File.Delete("log.txt");
            Assert.Equal(2, ExecuteNonQuery("CREATE TABLE Badge (N INT); INSERT INTO Badge VALUES (1), (2)", conn));
            Assert.Equal(0, ExecuteNonQuery("DELETE FROM Missing", conn));
            Assert.Matches("ERROR .*SqlException.*no such table: Missing(.|\n)*INFO DELETE FROM Missing", File.ReadAllText("log.txt"));
        }

        [Fact]
        public void Scalar()
        {
            ExecuteNonQuery("CREATE PROCEDURE Twice @N INT AS SELECT @N * 2", conn);
            Assert.Equal(4, ExecuteScalar("Twice", N(2), conn));
            Assert.Equal("a", ExecuteScalar("SELECT 'a'", conn));
        }

        [Fact]
        public void DataTableAndDataSet()
        {
            ExecuteNonQuery("CREATE PROCEDURE Pair AS SELECT 'a'; SELECT 2 AS B", conn);
            Assert.Equal(2, ExecuteDataSet("Pair", null, conn).Tables[1].Rows[0]["B"]);
            Assert.Equal("a", ExecuteDataTable("Pair", null, conn).Rows[0][0]);
            Assert.Equal("a", ExecuteDataTable("Pair", conn).Rows[0][0]);
            Assert.Equal("a", ExecuteDataTable("SELECT 'a'", conn).Rows[0][0]);
        }

        [Fact]
        public void DataReader()
        {
            ExecuteNonQuery("CREATE PROCEDURE Upto @N INT AS SELECT 1 UNION SELECT @N", conn);
            foreach (SqlDataReader reader in new[] { ExecuteDataReader("SELECT 1 UNION SELECT 2", conn), ExecuteDataReader("Upto", N(2), conn) })
                using (reader)
                    Assert.True(reader.Read() && reader.GetInt32(0) == 1 && reader.Read() && reader.GetInt32(0) == 2 && !reader.Read());
            for (int i = 0; i <= 100; i++) // more than the pool's 100 connections: each Close must free its own
                ExecuteDataReader("SELECT 1", conn).Close();
        }
    }
}
