// Stores the names it is given and prints them back.
using System.Data.SqlClient;
using SOLRAZO.PrintNameTag.Business;

// Every statement below runs on this connection string.
string conn = SqlHelper.SqlConnection;
// The table is recreated on each run, so only this run's arguments are counted and printed.
SqlHelper.ExecuteNonQuery("DROP TABLE IF EXISTS NameTag; CREATE TABLE NameTag (Name NVARCHAR(100))", conn);
foreach (string name in args)
    SqlHelper.ExecuteNonQuery("INSERT INTO NameTag VALUES (@Name)", new[] { new SqlParameter("@Name", name) }, conn);
SqlHelper.ExecuteNonQuery("CREATE OR ALTER PROCEDURE CountNameTags AS SELECT COUNT(*) FROM NameTag", conn);
Console.WriteLine("Name tags: " + SqlHelper.ExecuteScalar("CountNameTags", null, conn));
// The names print in sorted order, not in the order they were given.
foreach (System.Data.DataRow row in SqlHelper.ExecuteDataTable("SELECT Name FROM NameTag ORDER BY Name", conn).Rows)
    Console.WriteLine(row[0]);
