using System;
using System.Data;
using System.Text.RegularExpressions;
using System.ComponentModel; 
using System.Data.SqlClient; 
using System.Data.OleDb;
using System.Data.OracleClient;
using IBM.Data.DB2;

namespace BRABEVIO.Database {
	/// <summary>
	/// Wraps a provider command and rewrites SQL Server style text and parameters for the
	/// connection's database just before execution.
	/// </summary>
	public sealed class DbCommand : Component, IDbCommand, IDisposable, ICloneable {

		private DbParameterCollection _parameters = null;
		internal IDbCommand _command = null;
		private DbConnection _connection = null;
		private DbTransaction _transaction = null;
		private bool _connectionSet;
		private UpdateRowSource _updateRowSource = UpdateRowSource.Both;

		/// <summary>
		/// The provider command is expected to come from the wrapped connection. Only its
		/// connection is attached here.
		/// </summary>
		internal DbCommand(IDbCommand command, DbConnection connection) 
		{
			this._connectionSet = true;
			this._command = command;
			this._connection = connection;
			this._command.Connection = connection._connection;
		}
		public DbCommand() {
			_connectionSet = false;
			// With no connection, a SqlCommand is the default. The Connection setter replaces it
			// if a different provider's connection is assigned.
			_command = new SqlCommand();
		}
		public DbCommand(string cmdText) {
			_connectionSet = false;
			_command = new SqlCommand(cmdText);
		}

		public DbCommand(string cmdText, DbConnection connection) {
			_connectionSet = true;
			_connection = connection;
			_command = connection._connection.CreateCommand();
			_command.CommandText = cmdText;
		}
		public DbCommand(string cmdText, DbConnection connection, DbTransaction transaction) {
			_connectionSet = true;
			_connection = connection;
			_command = connection._connection.CreateCommand();
			_transaction = transaction;
			// A null transaction is accepted here.
			_command.Transaction = transaction == null ? null : transaction._transaction;
			_command.CommandText = cmdText;
		}
		public void Cancel() {
			if (!_connectionSet) {
				throw new System.InvalidOperationException("Connection property has not been set.");
			}
			_command.Cancel();
		}

		public void Prepare() {
			if (!_connectionSet) {
				throw new System.InvalidOperationException("Connection property has not been set.");
			}
			_command.Prepare();
		}
		/// <summary>
		/// Gets or sets the System.Data.CommandType. (Inherited from IDbCommand)
		/// </summary>
		public CommandType CommandType {
			get {
				return _command.CommandType;
			}
			set {
				_command.CommandType = value;
			}
		}
		/// <summary>
		/// Sends System.Data.IDbCommand.CommandText to the System.Data.IDbCommand.Connection and builds an System.Data.IDataReader. (Inherited from IDbCommand)
		/// </summary>
		/// <returns>An System.Data.IDataReader object.</returns>
		public DbDataReader ExecuteReader() {
			return ExecuteReader(CommandBehavior.Default);
		}
		/// <summary>
		/// Sends System.Data.IDbCommand.CommandText to the System.Data.IDbCommand.Connection, and builds an System.Data.IDataReader using one of the System.Data.CommandBehavior values. (Inherited from IDbCommand)
		/// </summary>
		/// <param name="behavior">One of the System.Data.CommandBehavior values.</param>
		/// <returns>An System.Data.IDataReader object.</returns>
		public DbDataReader ExecuteReader(CommandBehavior behavior) {
			if (!_connectionSet) {
				throw new System.InvalidOperationException("Connection property has not been set.");
			}
			UpdateCommandText();
			// The text is rewritten before the parameters are copied, and both happen on every
			// execution.
			SetBaseCommandParameters();
			return new DbDataReader(_command.ExecuteReader(behavior), behavior);
		}
		IDataReader IDbCommand.ExecuteReader(CommandBehavior behavior) {
			if (!_connectionSet) {
				throw new System.InvalidOperationException("Connection property has not been set.");
			}
			UpdateCommandText();
			SetBaseCommandParameters();
			// The explicit interface versions return the provider's own reader, not a
			// DbDataReader.
			return _command.ExecuteReader(behavior);
		}
		IDataReader IDbCommand.ExecuteReader() {
			if (!_connectionSet) {
				throw new System.InvalidOperationException("Connection property has not been set.");
			}
			UpdateCommandText();
			SetBaseCommandParameters();
			return _command.ExecuteReader();
		}
		/// <summary>
		/// Executes the query, and returns the first column of the first row in the result set returned by the query. Additional columns or rows are ignored. (Inherited from IDbCommand)
		/// </summary>
		/// <returns>The first column of the first row in the result set.</returns>
		public object ExecuteScalar() {
			if (!_connectionSet) {
				throw new System.InvalidOperationException("Connection property has not been set.");
			}
			UpdateCommandText();
			SetBaseCommandParameters();
			return _command.ExecuteScalar();
		}
		/// <summary>
		/// Executes a Transact-SQL statement against the connection and returns the number of rows affected. (Inherited from IDbCommand)
		/// </summary>
		/// <returns>The number of rows affected.</returns>
		public int ExecuteNonQuery() {
			if (!_connectionSet) {
				throw new System.InvalidOperationException("Connection property has not been set.");
			}
			UpdateCommandText();
			SetBaseCommandParameters();
			return _command.ExecuteNonQuery();
		}
		/// <summary>
		/// Rebuilds the provider parameters from this wrapper's collection, converted for the
		/// connection type. If the collection is empty, any parameters already on the provider
		/// command are left unchanged.
		/// </summary>
		private void SetBaseCommandParameters() {
			if (_parameters != null && _parameters.Count > 0) {
				_command.Parameters.Clear();
				for (int i = 0; i < _parameters.Count; i++) {
					_command.Parameters.Add(_parameters[i].GetBaseParameter(_connection.Type));
				}
			}
		}
		private void UpdateCommandText() {
			if (_connection.Type == DbConnectionTypes.Oracle) {
				CommandText = Regex.Replace(CommandText ,"@",":",RegexOptions.Compiled);
				CommandText = Regex.Replace(CommandText , @"substring\s*\(","substr(",RegexOptions.IgnoreCase | RegexOptions.Compiled);
				CommandText = Regex.Replace(CommandText , @"\blen\s*\(","length(",RegexOptions.IgnoreCase | RegexOptions.Compiled);
                return;
 			}
            
            if(_connection.Type == DbConnectionTypes.DB2)
            {
                CommandText = Regex.Replace(CommandText ,"@","",RegexOptions.Compiled);
				CommandText = Regex.Replace(CommandText , @"substring\s*\(","substr(",RegexOptions.IgnoreCase | RegexOptions.Compiled);
				CommandText = Regex.Replace(CommandText , @"\blen\s*\(","length(",RegexOptions.IgnoreCase | RegexOptions.Compiled);
            }
		}

		public int CommandTimeout {
			get {
				return _command.CommandTimeout;
			}
			set {
				_command.CommandTimeout = value;
			}
		}
		/// <summary>
		/// Creates a new parameter object.
		/// </summary>
		/// <returns>The created parameter object.</returns>
		public DbParameter CreateParameter() {
			return new DbParameter();
		}
		IDbDataParameter IDbCommand.CreateParameter() {
			return new DbParameter();
		}
		/// <summary>
		/// Gets or sets the System.Data.IDbConnection used by this instance of the System.Data.IDbCommand. (Inherited from IDbCommand)
		/// </summary>
		public DbConnection Connection {
			get {
				return _connection;
			}
			set {
				_connectionSet = true;
				_connection = value;
				// The provider command is recreated only when its type does not match the new
				// connection. Text, timeout and command type carry over. Parameters and the
				// transaction set on the old provider command do not.
				if (_command is System.Data.SqlClient.SqlCommand && !(value._connection is System.Data.SqlClient.SqlConnection) || _command is System.Data.OracleClient.OracleCommand && !(value._connection is System.Data.OracleClient.OracleConnection) || _command is IBM.Data.DB2.DB2Command && !(value._connection is IBM.Data.DB2.DB2Connection)) {
					IDbCommand tempCommand = _command;
					_command = _connection._connection.CreateCommand();
					_command.CommandText = tempCommand.CommandText;
					_command.CommandTimeout = tempCommand.CommandTimeout;
					_command.CommandType = tempCommand.CommandType;
				}
				_command.Connection = _connection._connection;
			}
		}
		IDbConnection IDbCommand.Connection {
			get { 
				return _connection;	
			} 
			set { 
				Connection = (DbConnection)value;
			}
		}
		/// <summary>
		/// Gets or sets how command results are applied to the System.Data.DataRow when used by the System.Data.Common.DbDataAdapter.Update method of a System.Data.Common.DbDataAdapter.
		/// </summary>
		public UpdateRowSource UpdatedRowSource {
			get {
				return _updateRowSource;
			}
			set {
				// This range test relies on UpdateRowSource values running contiguously from None
				// to Both.
				if (value < UpdateRowSource.None || value > UpdateRowSource.Both) {
					throw new System.ArgumentException("Invalid UpdateRowSource.");
				}
				else {
					_updateRowSource = value;
				}
			}
		}
		/// <summary>
		/// Gets or sets the command text. (Inherited from IDbCommand)
		/// </summary>
		public string CommandText {
			get {
				return _command.CommandText;
			}
			set {
				_command.CommandText = value;
			}
		}
		/// <summary>
		/// Gets the parameters. (Inherited from IDbCommand)
		/// </summary>
		public DbParameterCollection Parameters {
			get {
				if (_parameters == null) {
					// Created lazily and bound to this command, so the parameters are only applied
					// when the command executes.
					_parameters = new DbParameterCollection(this);
				}
				return _parameters;
			}
		}
		System.Data.IDataParameterCollection IDbCommand.Parameters {
			get {
				return Parameters;	
			}
		}
		/// <summary>
		/// Gets or sets the transaction within which the command executes. (Inherited from IDbCommand)
		/// </summary>
		public DbTransaction Transaction {
			get {
				return _transaction;
			}
			set {
				_transaction = value;
				_command.Transaction = _transaction == null ? null : _transaction._transaction;
			}
		}
		IDbTransaction IDbCommand.Transaction {
			get {
				return _transaction;	
			} 
			set {
				Transaction = (DbTransaction)value;
			}
		}

		/// <summary>This method releases all unmanaged and managed resources used by the object</summary>
		protected override void Dispose(bool disposing) {
			// The transaction is left to its owner, as other commands may still run in it.
			if(disposing) {
				_command.Dispose();
			}
			base.Dispose(disposing);
		}
		/// <summary>
		/// Creates a clone of this command object.
		/// </summary>
		/// <returns>An object that is a clone of this command object.</returns>
		public object Clone() {
			// The clone shares this command's connection and transaction.
			DbCommand command = new DbCommand(_command.CommandText, _connection);
			command.CommandTimeout = CommandTimeout;
			command.CommandType = CommandType;
			command.Transaction = Transaction;
			command.UpdatedRowSource = UpdatedRowSource;
			foreach (DbParameter parameter in Parameters) {
				command.Parameters.Add(parameter);
			}
			return command;
		}
	}
}
