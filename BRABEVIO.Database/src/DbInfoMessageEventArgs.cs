namespace BRABEVIO.Database
{
	using System;

	public delegate void DBInfoMessageHandler(object sender, DbInfoMessageEventArgs e);

	/// <summary>
	/// The messages of one provider info message event.
	/// </summary>
	public sealed class DbInfoMessageEventArgs: EventArgs
	{
		private DbError[] _errors;

		public DbInfoMessageEventArgs(DbError[] errors)
		{
			_errors = errors;
		}

		public DbError[] Errors
		{
			get { return _errors; }
		}
	}
}
