namespace BRABEVIO.Database
{
	using System;
	using System.Data;

	/// <summary>
	/// Owns both the provider transaction and its connection; disposing rolls back the work and
	/// closes the connection, so Commit must come before Dispose.
	/// </summary>
	public sealed class DbTransaction: MarshalByRefObject, IDbTransaction
	{
		internal IDbTransaction _transaction = null;
		private DbConnection _connection = null;


		internal DbTransaction(IDbTransaction transaction, DbConnection connection)
		{
			this._transaction = transaction;
			this._connection = connection;
		}

		public void Rollback() 
		{
			this._transaction.Rollback();
		}

		public void Commit() 
		{
			this._transaction.Commit();
		}

		public DbConnection Connection 
		{
			get { return this._connection; }
		}

		IDbConnection IDbTransaction.Connection 
		{
			get { return this._connection; }
		}


		public IsolationLevel IsolationLevel 
		{
			get { return this._transaction.IsolationLevel; }
		}


		#region IDisposable Members

		public void Dispose() 
		{
			Dispose(true);
		}

		/// <summary>
		/// Rollback is attempted only while the provider transaction is still pending (its
		/// Connection is null once committed or rolled back), and any rollback exception propagates
		/// before the transaction is disposed or the connection closed.
		/// </summary>
		private void Dispose(bool disposing) 
		{
			if (disposing) 
			{
				if (this._transaction != null) 
				{
					if (this._transaction.Connection != null) 
					{
						this.Rollback();
					}
					this._transaction.Dispose();
					this._transaction = null;
				}
				
				if (this._connection != null) 
				{
					this._connection.Close();
					this._connection = null;
				}

			}
		}

		#endregion

	}
}
