namespace BRABEVIO.Database
{
	/// <summary>
	/// One provider message, reported the same way for every connection type.
	/// </summary>
	public sealed class DbError
	{
		private string _message;
		private string _source;
		private string _procedure;
		private int _lineNumber;
		private int _number;

		public DbError(string message, string source, string procedure, int lineNumber, int number)
		{
			_message = message;
			_source = source;
			_procedure = procedure;
			_lineNumber = lineNumber;
			_number = number;
		}

		public string Message
		{
			get { return _message; }
		}

		public string Source
		{
			get { return _source; }
		}

		/// <summary>
		/// "server:procedure" for SQL Server, the SQL state for DB2, empty for Oracle.
		/// </summary>
		public string Procedure
		{
			get { return _procedure; }
		}

		public int LineNumber
		{
			get { return _lineNumber; }
		}

		public int Number
		{
			get { return _number; }
		}
	}
}
