/*
 * Gives the tests two neutral connection strings and helpers that open a fresh SqlServer
 * connection, run one statement and close it. Parallel test runs are turned off for the whole
 * assembly because the tests share the same rows.
 */
using System;
using BRABEVIO.Database;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BRABEVIO.Tests
{
	/// <summary>
	/// The database that start-database.sh starts: PostgreSQL behind the SQL Server stand-in.
	/// </summary>
	static class Db
	{
		/// <summary>
		/// The port comes from SQLSERVER_PORT when it is set, and is otherwise 1433.
		/// </summary>
		public static readonly string SqlServer = "type=SqlServer;server=127.0.0.1," + (Environment.GetEnvironmentVariable("SQLSERVER_PORT") ?? "1433") + ";userid=brabevio;password=brabevio;database=brabevio";
		public static readonly string DB2 = "type=DB2;server=brabevio;userid=brabevio;password=brabevio";

		public static int Execute(string sql, params object[] values)
		{
			using (DbConnection c = new DbConnection(SqlServer))
			{
				c.Open();
				DbCommand command = new DbCommand(sql, c);
				for (int i = 0; i < values.Length; i++)
				{
					// Values bind by position to @p0, @p1 and so on.
					command.Parameters.Add("@p" + i, values[i]);
				}
				return command.ExecuteNonQuery();
			}
		}

		public static object Scalar(string sql)
		{
			using (DbConnection c = new DbConnection(SqlServer))
			{
				c.Open();
				return new DbCommand(sql, c).ExecuteScalar();
			}
		}
	}
}
