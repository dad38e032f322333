/*
 * Runs the database library against a live server. It covers parameter binding on readers, scalars
 * and non-queries, transactions, server notices, adapter updates through a command builder,
 * command cloning, a DB2 connection, Oracle rewriting and parameter derivation. xUnit calls the
 * constructor before each test; it resets the LIBTEST rows to the single rate R1 'Desk' at 2.5.
 * The tests rely on that state, so they must not run at the same time.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using BRABEVIO.Database;
using Xunit;

namespace BRABEVIO.Tests
{
	public class LibraryTests
	{
		public LibraryTests()
		{
			Db.Execute("delete from BRABEVIORate where RateTable = 'LIBTEST'");
			Db.Execute("insert into BRABEVIORate (RateTable, RateCode, Description, RateValue) values ('LIBTEST', 'R1', 'Desk', 2.5)");
		}

		[Fact]
		public void ReaderScalarAndNonQueryTakeParameters()
		{
			using (DbConnection c = new DbConnection(Db.SqlServer))
			{
				c.Open();
				DbCommand insert = new DbCommand("insert into BRABEVIORate (RateTable, RateCode, Description, RateValue) values ('LIBTEST', @code, @description, @value)", c);
				// Parameters are added three ways here: with an explicit type, with the type taken
				// from the value, and as a ready-made DbParameter.
				insert.Parameters.Add("@code", DbTypes.VarChar, "R2");
				insert.Parameters.Add("@description", "Chair");
				insert.Parameters.Add(new DbParameter("@value", 0.75f));
				Assert.Equal(1, insert.ExecuteNonQuery());
				DbCommand count = new DbCommand("select count(*) from BRABEVIORate where RateTable = @table", c);
				count.Parameters.Add("@table", DbTypes.NVarChar, "LIBTEST");
				// R1 from the constructor plus the R2 just inserted make two rows; the conversion
				// lets a count of any integer width compare equal.
				Assert.Equal(2L, Convert.ToInt64(count.ExecuteScalar()));
				// Only R2 at 0.75 lies between 0.5 and 1; R1 at 2.5 is above @max, so exactly one
				// row is read.
				DbCommand select = new DbCommand("select RateCode, Description, RateValue from BRABEVIORate where RateTable = 'LIBTEST' and RateValue < @max and RateValue > @min", c);
				select.Parameters.Add("@max", DbTypes.Decimal, 1m);
				select.Parameters.Add("@min", 0.5);
				DbDataReader r = select.ExecuteReader();
				Assert.True(r.Read());
				Assert.Equal("R2", r.GetString(0).Trim());
				Assert.Equal("Chair", r.GetString(1));
				Assert.Equal(0.75m, r.GetDecimal(2));
				Assert.False(r.Read());
				r.Close();
			}
		}

		[Fact]
		public void TransactionIsRolledBackOrCommitted()
		{
			using (DbConnection c = new DbConnection(Db.SqlServer))
			{
				c.Open();
				DbTransaction t = c.BeginTransaction();
				Assert.Equal(1, new DbCommand("update BRABEVIORate set RateValue = 7 where RateTable = 'LIBTEST'", c, t).ExecuteNonQuery());
				// After the rollback, a separate connection opened by Db.Scalar still reads the
				// original 2.5.
				t.Rollback();
				Assert.Equal(2.5m, Db.Scalar("select RateValue from BRABEVIORate where RateTable = 'LIBTEST'"));
				using (t = c.BeginTransaction())
				{
					using (DbCommand first = new DbCommand("update BRABEVIORate set RateValue = 7 where RateTable = 'LIBTEST'", c, t))
					{
						first.ExecuteNonQuery();
					}
					// Both updates belong to t, so the commit makes RateValue 7 and Description
					// 'Table' take effect together.
					new DbCommand("update BRABEVIORate set Description = 'Table' where RateTable = 'LIBTEST'", c, t).ExecuteNonQuery();
					t.Commit();
				}
				// This is a second Dispose after the using block has already disposed t, and it
				// must not throw.
				t.Dispose();
				// The concatenation and the int cast turn the committed row into 'Table 7'.
				Assert.Equal("Table 7", Db.Scalar("select Description || ' ' || RateValue::int from BRABEVIORate where RateTable = 'LIBTEST'"));
			}
		}

		[Fact]
		public void InfoMessageRelaysServerNotice()
		{
			List<DbError> errors = new List<DbError>();
			using (DbConnection c = new DbConnection(Db.SqlServer))
			{
				// Each notice reaches the handler as DbError entries in the event arguments.
				c.InfoMessage += delegate(object sender, DbInfoMessageEventArgs e) { errors.AddRange(e.Errors); };
				c.Open();
				new DbCommand("do $$ begin raise notice 'rates are old'; end $$", c).ExecuteNonQuery();
			}
			// The check runs after the connection is disposed, and exactly one message is
			// expected.
			Assert.Equal("rates are old", Assert.Single(errors).Message);
		}

		[Fact]
		public void AdapterUpdateWritesRowsWithBuilderCommands()
		{
			Db.Execute("delete from BRABEVIORate where RateTable = 'LIBTEST'");
			// This test replaces the constructor's row with two of its own, giving values for all
			// five columns in table order.
			Db.Execute("insert into BRABEVIORate values ('LIBTEST', 'CPU', 'Processor hours', 2.5, 'H'), ('LIBTEST', 'PRINT', 'Printed pages', null, null)");
			using (DbConnection c = new DbConnection(Db.SqlServer))
			{
				DbDataAdapter adapter = new DbDataAdapter("select RateTable, RateCode, Description, RateValue, RateValue2 from BRABEVIORate where RateTable = 'LIBTEST' order by RateCode", c);
				DbCommandBuilder builder = new DbCommandBuilder(adapter);
				// The builder derives INSERT, UPDATE and DELETE text from the adapter's select
				// command.
				Assert.Contains("INSERT", builder.GetInsertCommand().CommandText);
				Assert.Contains("UPDATE", builder.GetUpdateCommand().CommandText);
				Assert.Contains("DELETE", builder.GetDeleteCommand().CommandText);
				List<string> events = new List<string>();
				adapter.RowUpdating += delegate(object sender, DbRowUpdatingEventArgs e) { events.Add("updating " + e.StatementType); };
				adapter.RowUpdated += delegate(object sender, DbRowUpdatedEventArgs e) { events.Add("updated " + e.StatementType + " " + e.RecordsAffected); };
				DataSet ds = new DataSet();
				Assert.Equal(2, adapter.Fill(ds));
				DataTable table = ds.Tables[0];
				foreach (DataRow row in table.Rows)
				{
					row["Description"] = "New " + row["Description"];
				}
				table.Rows.Add("LIBTEST", "DISK", "Disk", 1, null);
				// The two changed rows plus the one added row make three affected rows.
				Assert.Equal(3, adapter.Update(ds));
				// Sorted by description in descending order, the renamed rows come before 'Disk'.
				Assert.Equal("New Processor hours,New Printed pages,Disk", Db.Scalar("select string_agg(Description, ',' order by Description desc) from BRABEVIORate where RateTable = 'LIBTEST'"));
				foreach (DataRow row in table.Rows)
				{
					row.Delete();
				}
				Assert.Equal(3, adapter.Update(ds));
				// Every row raises RowUpdating and then RowUpdated with one record affected: the
				// two updates first, then the insert, then the three deletes.
				Assert.Equal(new[] { "Update", "Update", "Insert", "Delete", "Delete", "Delete" }.SelectMany(t => new[] { "updating " + t, "updated " + t + " 1" }), events);
			}
			// A builder made without an adapter must also dispose without error.
			new DbCommandBuilder().Dispose();
			// A count of zero shows the deletes reached the database.
			Assert.Equal(0L, Db.Scalar("select count(*) from BRABEVIORate where RateTable = 'LIBTEST'"));
		}

		[Fact]
		public void CloneOfCommandWithoutTransactionRuns()
		{
			using (DbConnection c = new DbConnection(Db.SqlServer))
			{
				c.Open();
				DbCommand command = new DbCommand("select Description from BRABEVIORate where RateTable = @table", c);
				command.Parameters.Add("@table", "LIBTEST");
				// The clone keeps the text and the @table parameter, so it finds the constructor's
				// 'Desk' row.
				Assert.Equal("Desk", ((DbCommand)command.Clone()).ExecuteScalar());
			}
		}

		[Fact]
		public void DB2ConnectionRunsThroughTheStub()
		{
			List<DbError> errors = new List<DbError>();
			using (DbConnection c = new DbConnection(Db.DB2))
			{
				c.InfoMessage += delegate(object sender, DbInfoMessageEventArgs e) { errors.AddRange(e.Errors); };
				c.Open();
				// A command made without a connection is a SQL Server command until it is given one.
				DbCommand command = new DbCommand("select len(Description) from BRABEVIORate where RateTable = @ratetable and RateValue = @value and Description = @description and RateValue < @max");
				// The command is given the DB2 connection only after it was created, and its
				// @-style text and parameters must still run.
				command.Connection = c;
				command.Parameters.Add("@ratetable", DbTypes.VarChar, "LIBTEST");
				command.Parameters.Add("@value", 2.5m);
				command.Parameters.Add("@description", "Desk");
				command.Parameters.Add("@max", 3.0);
				// len('Desk') gives 4, which shows all four parameters matched the R1 row.
				Assert.Equal(4, Convert.ToInt32(command.ExecuteScalar()));
				// Server notices are relayed on the DB2 connection as well.
				new DbCommand("do $$ begin raise notice 'from db2'; end $$", c).ExecuteNonQuery();
			}
			Assert.Equal("from db2", Assert.Single(errors).Message);
		}

		[Fact]
		public void OracleTextAndParametersAreRewritten()
		{
			// The connection is never opened.
			DbConnection c = new DbConnection("type=Oracle;server=ORCL;userid=scott;password=tiger;schema=");
			DbCommand command = new DbCommand("select substring(Description, 1, 2), len(Description) from BRABEVIORate where RateCode = @code", c);
			command.Parameters.Add("@code", DbTypes.Int32, 5);
			// No Oracle server: the text and the parameters are rewritten before the closed
			// connection is refused.
			Assert.Throws<InvalidOperationException>(() => command.ExecuteNonQuery());
			// substring became substr, len became length, and @code became :code.
			Assert.Equal("select substr(Description, 1, 2), length(Description) from BRABEVIORate where RateCode = :code", command.CommandText);
		}

		[Fact]
		public void DeriveParametersAsksTheDatabase()
		{
			using (DbConnection c = new DbConnection(Db.DB2))
			{
				c.Open();
				DbCommand command = new DbCommand("make_date", c);
				command.CommandType = CommandType.StoredProcedure;
				// DeriveParameters asks the open connection for the procedure's parameters and
				// fills the collection with their names and types.
				DbCommandBuilder.DeriveParameters(command);
				Assert.Equal(new[] { "year", "month", "day" }, command.Parameters.Cast<DbParameter>().Select(p => p.ParameterName));
				Assert.Equal(DbTypes.Int32, command.Parameters[0].DbTypes);
				command.Parameters[0].Value = 2026;
				command.Parameters[1].Value = 12;
				command.Parameters[2].Value = 14;
				// make_date(2026, 12, 14) returns that date.
				Assert.Equal(new DateTime(2026, 12, 14), command.ExecuteScalar());
			}
		}
	}
}
