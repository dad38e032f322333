/*
 * Defines the event arguments and handler type raised before a row is sent, so a handler can read
 * or replace the command as a DbCommand.
 */
namespace BRABEVIO.Database
{
	using System.Data;
	using System.Data.Common;

	public delegate void DbRowUpdatingEventHandler(object sender, DbRowUpdatingEventArgs e);

	public sealed class DbRowUpdatingEventArgs: RowUpdatingEventArgs
	{
		public DbRowUpdatingEventArgs(System.Data.DataRow row, System.Data.IDbCommand command, System.Data.StatementType statementType, System.Data.Common.DataTableMapping tableMapping): base(row, command, statementType, tableMapping)
		{
		}

		public new DbCommand Command 
		{
			get { return (DbCommand)base.Command; }
			// This property accepts only DbCommand values, although the base class setter takes
			// any IDbCommand.
			set { base.Command = value; }
		}
	}

}
