/*
 * Builds each command through PrepareCommand and runs it, either on a connection opened from a
 * connection string for that one call or on a transaction's connection. The reader call hands its
 * open connection to the returned reader. The scalar and dataset calls dispose theirs before
 * returning, and the transaction call leaves the connection to the caller.
 */
namespace BRABEVIO.Database
{
	using System.Data;

	/// <summary>
	/// Runs one command on a neutral connection string, or on a caller's transaction, without the
	/// caller handling the connection.
	/// </summary>
	public sealed class DbHelper
	{
		private DbHelper()
		{
		}

		public static DbDataReader ExecuteReader(string connectionString, CommandType commandType, string commandText)
		{
			return ExecuteReader(connectionString, commandType, commandText, null);
		}

		/// <summary>
		/// The reader closes the connection it was opened on when it is closed.
		/// </summary>
		public static DbDataReader ExecuteReader(string connectionString, CommandType commandType, string commandText, DbParameter[] commandParameters)
		{
			DbConnection connection = new DbConnection(connectionString);
			connection.Open();
			try
			{
				DbCommand command = PrepareCommand(connection, null, commandType, commandText, commandParameters);
				// CloseConnection ties the connection's life to the reader: the caller must close
				// the reader, or the connection stays open.
				return command.ExecuteReader(CommandBehavior.CloseConnection);
			}
			catch
			{
				// On failure no reader exists to close the connection, so it is closed here before
				// the exception goes on.
				connection.Close();
				throw;
			}
		}

		public static object ExecuteScalar(string connectionString, CommandType commandType, string commandText)
		{
			using (DbConnection connection = new DbConnection(connectionString))
			{
				connection.Open();
				return PrepareCommand(connection, null, commandType, commandText, null).ExecuteScalar();
			}
		}

		/// <summary>
		/// Runs on the transaction's connection.
		/// </summary>
		public static int ExecuteNonQuery(DbTransaction transaction, CommandType commandType, string commandText, DbParameter[] commandParameters)
		{
			// The connection is neither opened nor closed here; the command runs inside the given
			// transaction.
			return PrepareCommand(transaction.Connection, transaction, commandType, commandText, commandParameters).ExecuteNonQuery();
		}

		public static DataSet ExecuteDataset(string connectionString, CommandType commandType, string commandText, DbParameter[] commandParameters)
		{
			using (DbConnection connection = new DbConnection(connectionString))
			{
				connection.Open();
				DataSet ds = new DataSet();
				new DbDataAdapter(PrepareCommand(connection, null, commandType, commandText, commandParameters)).Fill(ds);
				// The filled DataSet holds its data apart from the connection, so it stays usable
				// after the connection is disposed.
				return ds;
			}
		}

		private static DbCommand PrepareCommand(DbConnection connection, DbTransaction transaction, CommandType commandType, string commandText, DbParameter[] commandParameters)
		{
			DbCommand command = new DbCommand(commandText, connection, transaction);
			command.CommandType = commandType;
			// A null array gives a command without parameters.
			if (commandParameters != null)
			{
				foreach (DbParameter p in commandParameters)
				{
					command.Parameters.Add(p);
				}
			}
			return command;
		}
	}
}
