/*
 * Defines the event arguments and handler type for a row that an adapter has just sent, with the
 * base Command exposed as this library's DbCommand.
 */
namespace BRABEVIO.Database
{
	using System.Data;
	using System.Data.Common;

	public delegate void DbRowUpdatedEventHandler(object sender, DbRowUpdatedEventArgs e);

	public sealed class DbRowUpdatedEventArgs: RowUpdatedEventArgs
	{
		public DbRowUpdatedEventArgs(System.Data.DataRow row, System.Data.IDbCommand command, System.Data.StatementType statementType, System.Data.Common.DataTableMapping tableMapping): base(row, command, statementType, tableMapping)
			
		{
		}

		/// <summary>
		/// The cast throws InvalidCastException if the base command is not a DbCommand.
		/// </summary>
		public new DbCommand Command 
		{
			get { return (DbCommand)base.Command; }
		}

	}


}
