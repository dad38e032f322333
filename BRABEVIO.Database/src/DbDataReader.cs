namespace BRABEVIO.Database
{
	using System;
	using System.Data;

	/// <summary>
	/// Wraps the provider reader that DbCommand.ExecuteReader makes. The provider reader was
	/// opened with the same CommandBehavior, so CloseConnection closes the connection on Close.
	/// </summary>
	public sealed class DbDataReader: MarshalByRefObject
	{
		private IDataReader _reader = null;

		internal DbDataReader(IDataReader reader, CommandBehavior behavior)
		{
			this._reader = reader;
		}

		public bool Read()
		{
			return this._reader.Read();
		}

		public object this[string name]
		{
			get { return this._reader[name]; }
		}

		public bool IsDBNull(int i)
		{
			return this._reader.IsDBNull(i);
		}

		public string GetString(int i)
		{
			return this._reader.GetString(i);
		}

		public int GetInt32(int i)
		{
			return this._reader.GetInt32(i);
		}

		public decimal GetDecimal(int i)
		{
			return this._reader.GetDecimal(i);
		}

		public DateTime GetDateTime(int i)
		{
			return this._reader.GetDateTime(i);
		}

		public void Close()
		{
			this._reader.Close();
		}
	}
}
