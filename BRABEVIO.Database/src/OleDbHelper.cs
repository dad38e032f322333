/*
 * Fills a DataSet from one OLE DB command built from its text, type and parameters.
 */
namespace BRABEVIO.Database
{
	using System.Data;
	using System.Data.OleDb;

	/// <summary>
	/// Runs a command on an OLE DB connection string.
	/// </summary>
	public sealed class OleDbHelper
	{
		private OleDbHelper()
		{
		}

		public static DataSet ExecuteDataset(string connectionString, CommandType commandType, string commandText, OleDbParameter[] commandParameters)
		{
			using (OleDbConnection connection = new OleDbConnection(connectionString))
			{
				OleDbCommand command = new OleDbCommand(commandText, connection);
				command.CommandType = commandType;
				// The array must not be null: pass an empty one when there are no parameters.
				foreach (OleDbParameter p in commandParameters)
				{
					command.Parameters.Add(p);
				}
				DataSet ds = new DataSet();
				// Fill opens the closed connection itself and closes it again.
				new OleDbDataAdapter(command).Fill(ds);
				return ds;
			}
		}
	}
}
