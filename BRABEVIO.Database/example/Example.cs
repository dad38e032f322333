/*
 * Exercises the wrapper library once against a SQL Server connection string. It clears and inserts
 * client rows whose codes start with EX, reads them back by reader and by scalar, rolls back one
 * transaction and commits another, and raises a server notice for Conn_InfoMessage. It then edits
 * the rows through a data adapter and command builder and reads the outcome. Later steps count on
 * the rows that earlier ones left, and the opening delete gives every printed count a known
 * starting point.
 */
using System;
using System.Data;
using BRABEVIO.Database;

namespace BRABEVIO.Database.Example
{
	/// <summary>
	/// Does each job of the library once, as a caller would, and prints what came back.
	/// </summary>
	public class Example
	{
		public static void Main()
		{
			string connectionString = "type=SqlServer;server=127.0.0.1,1433;userid=brabevio;password=brabevio;database=brabevio";
			using (DbConnection conn = new DbConnection(connectionString))
			{
				conn.InfoMessage += new DBInfoMessageHandler(Conn_InfoMessage);
				conn.Open();
				Console.WriteLine("Opened {0} database {1}", conn.Type, conn.Database);

				DbCommand command = new DbCommand("delete from BRABEVIOClient where AccountCode like @prefix", conn);
				command.Parameters.Add("@prefix", DbTypes.VarChar, "EX%");
				// After this delete no EX rows exist, so the insert below leaves exactly one, EX1.
				Console.WriteLine("Non-query: {0} old rows deleted", command.ExecuteNonQuery());
				command = new DbCommand("insert into BRABEVIOClient (AccountCode, AccountName) values (@code, @name)", conn);
				command.Parameters.Add("@code", "EX1");
				command.Parameters.Add("@name", "First client");
				Console.WriteLine("Non-query: {0} row inserted", command.ExecuteNonQuery());

				command = new DbCommand("select AccountCode, AccountName from BRABEVIOClient where AccountCode like @prefix", conn);
				command.Parameters.Add("@prefix", "EX%");
				DbDataReader reader = command.ExecuteReader();
				while (reader.Read())
				{
					Console.WriteLine("Reader: {0} {1}", reader.GetString(0), reader.GetString(1));
				}
				// SqlClient lets a connection without MARS hold only one open reader, so this one
				// is closed before the next command runs.
				reader.Close();
				// Clone returns object, hence the cast; the count printed is 1, for EX1.
				Console.WriteLine("Scalar of a clone: {0} rows", ((DbCommand)new DbCommand("select count(*) from BRABEVIOClient where AccountCode like 'EX%'", conn).Clone()).ExecuteScalar());

				DbTransaction tran = conn.BeginTransaction();
				// A connection with a pending transaction runs only commands that are given that
				// transaction.
				new DbCommand("insert into BRABEVIOClient values ('EX2', 'Rolled back')", conn, tran).ExecuteNonQuery();
				tran.Rollback();
				tran = conn.BeginTransaction();
				new DbCommand("insert into BRABEVIOClient values ('EX3', 'Committed')", conn, tran).ExecuteNonQuery();
				tran.Commit();
				// EX2 was rolled back and EX3 was kept, so this prints 2.
				Console.WriteLine("Transactions: {0} rows after one rollback and one commit", new DbCommand("select count(*) from BRABEVIOClient where AccountCode like 'EX%'", conn).ExecuteScalar());

				// The batch is in PostgreSQL's anonymous block syntax and raises a notice for
				// Conn_InfoMessage.
				new DbCommand("do $$ begin raise notice 'a notice from the server'; end $$", conn).ExecuteNonQuery();

				DbDataAdapter adapter = new DbDataAdapter("select AccountCode, AccountName from BRABEVIOClient where AccountCode like 'EX%' order by AccountCode", conn);
				DbCommandBuilder builder = new DbCommandBuilder(adapter);
				Console.WriteLine("Insert command: {0}", builder.GetInsertCommand().CommandText);
				Console.WriteLine("Update command: {0}", builder.GetUpdateCommand().CommandText);
				Console.WriteLine("Delete command: {0}", builder.GetDeleteCommand().CommandText);
				adapter.RowUpdating += new DbRowUpdatingEventHandler(Adapter_RowUpdating);
				adapter.RowUpdated += new DbRowUpdatedEventHandler(Adapter_RowUpdated);
				DataSet ds = new DataSet();
				// Fill loads EX1 and EX3 in code order and returns 2.
				Console.WriteLine("Fill: {0} rows", adapter.Fill(ds));
				DataTable table = ds.Tables[0];
				table.Rows[0]["AccountName"] = "First client, renamed";
				// Rows[1] is EX3 because of the order by; the deleted row stays in the table,
				// marked, until Update.
				table.Rows[1].Delete();
				table.Rows.Add("EX4", "Added client");
				// Three changes go out, an update of EX1, a delete of EX3 and an insert of EX4, so
				// this prints 3.
				Console.WriteLine("Update: {0} rows written", adapter.Update(ds));

				// EX1 with its new name and EX4 remain.
				reader = new DbCommand("select AccountCode, AccountName from BRABEVIOClient where AccountCode like 'EX%' order by AccountCode", conn).ExecuteReader();
				while (reader.Read())
				{
					Console.WriteLine("Now: {0} {1}", reader.GetString(0), reader.GetString(1));
				}
				reader.Close();
			}
		}

		private static void Conn_InfoMessage(object sender, DbInfoMessageEventArgs e)
		{
			foreach (DbError error in e.Errors)
			{
				Console.WriteLine("InfoMessage: {0} ({1})", error.Message, error.Procedure);
			}
		}

		private static void Adapter_RowUpdating(object sender, DbRowUpdatingEventArgs e)
		{
			Console.WriteLine("RowUpdating {0}: {1}", e.StatementType, e.Command.CommandText);
		}

		private static void Adapter_RowUpdated(object sender, DbRowUpdatedEventArgs e)
		{
			Console.WriteLine("RowUpdated {0}: {1} row", e.StatementType, e.RecordsAffected);
		}
	}
}
