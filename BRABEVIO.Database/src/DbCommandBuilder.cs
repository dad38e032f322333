/*
 * Wraps the SQL Server, Oracle and DB2 command builders behind one component that generates
 * insert, update and delete commands for this library's DbDataAdapter. Assigning DataAdapter picks
 * the provider from the select command's connection type, builds a native adapter and builder over
 * the provider command that the wrapper holds in _command, and disposes the objects of the other
 * providers, so at most one builder family stays set. The Get and Set methods, RefreshSchema and
 * the quote properties then forward to whichever builder is set. Each generated native command is
 * copied, parameters included, onto the wrapper adapter's own DbCommand. DeriveParameters follows
 * the same pattern for a single command and needs no instance.
 */
using System;
using System.Data;
using System.Data.OracleClient;
using System.Data.SqlClient;
using System.ComponentModel;
using IBM.Data.DB2;

namespace BRABEVIO.Database
{
	public sealed class DbCommandBuilder : Component
	{
		/// <summary>
		/// Only the pair for the current connection type is non-null after DataAdapter is set, and
		/// every forwarding method tests them in SQL Server, Oracle, DB2 order.
		/// </summary>
		private SqlCommandBuilder _sqlBuilder = null;
		private OracleCommandBuilder _oraBuilder = null;
		private DB2CommandBuilder _db2Builder = null;
		private SqlDataAdapter _sqlAdapter = null;
		private OracleDataAdapter _oraAdapter = null;
		private DB2DataAdapter _db2Adapter = null;
		/// <summary>
		/// The wrapper adapter whose commands receive the generated copies; it is disposed together
		/// with this builder.
		/// </summary>
		private DbDataAdapter _adapter = null;
		public DbCommandBuilder()
		{
			// Component declares a finalizer, and suppressing it leaves cleanup to an explicit
			// Dispose call.
			GC.SuppressFinalize(this);
		}

		public DbCommandBuilder(DbDataAdapter adapter)
		{
			GC.SuppressFinalize(this);
			// Goes through the DataAdapter setter, so the provider check and native builder
			// creation happen here as well, and a select command without a connection throws.
			this.DataAdapter = adapter;
		}

		/// <summary>
		/// Copies a command from an IBM.Data.DB2.DB2Command to DbCommand.
		/// </summary>
		private static void CopyCommand(DB2Command cmdFrom, DbCommand cmdTo)
		{
			cmdTo.CommandText = cmdFrom.CommandText;
			cmdTo.CommandTimeout = cmdFrom.CommandTimeout;
			cmdTo.CommandType = cmdFrom.CommandType;
			// Clearing first makes the copy a full replacement, so copying again after
			// RefreshSchema does not add duplicate parameters.
			cmdTo.Parameters.Clear();
			for (int i = 0; i < cmdFrom.Parameters.Count; i++)
			{
				DB2Parameter p = cmdFrom.Parameters[i];
				DbParameter newParameter = new DbParameter(p.ParameterName, p.Value);
				// The provider's System.Data.DbType is translated by DbParameter.GetDbTypes, and
				// the other properties carry over as they are, including SourceColumn and
				// SourceVersion, which tie each parameter to a row column during an adapter
				// update.
				newParameter.DbTypes = DbParameter.GetDbTypes(p.DbType);
				newParameter.Direction = p.Direction;
				newParameter.Precision = p.Precision;
				newParameter.Size = p.Size;
				newParameter.Scale = p.Scale;
				newParameter.SourceColumn = p.SourceColumn;
				newParameter.SourceVersion = p.SourceVersion;
				newParameter.SourceColumnNullMapping = p.SourceColumnNullMapping;
				cmdTo.Parameters.Add(newParameter);
			}
		}

		private static void CopyCommand(OracleCommand cmdFrom, DbCommand cmdTo)
		{
			cmdTo.CommandText = cmdFrom.CommandText;
			cmdTo.CommandType = cmdFrom.CommandType;
			cmdTo.Parameters.Clear();
			for (int i = 0; i < cmdFrom.Parameters.Count; i++)
			{
				OracleParameter p = cmdFrom.Parameters[i];
				DbParameter newParameter = new DbParameter(p.ParameterName, p.Value);
				newParameter.DbTypes = DbParameter.GetDbTypes(p.DbType);
				newParameter.Direction = p.Direction;
				newParameter.Precision = p.Precision;
				newParameter.Size = p.Size;
				newParameter.Scale = p.Scale;
				newParameter.SourceColumn = p.SourceColumn;
				newParameter.SourceVersion = p.SourceVersion;
				newParameter.SourceColumnNullMapping = p.SourceColumnNullMapping;
				cmdTo.Parameters.Add(newParameter);
			}
		}

		private static void CopyCommand(SqlCommand cmdFrom, DbCommand cmdTo)
		{
			cmdTo.CommandText = cmdFrom.CommandText;
			cmdTo.CommandTimeout = cmdFrom.CommandTimeout;
			cmdTo.CommandType = cmdFrom.CommandType;
			cmdTo.Parameters.Clear();
			for (int i = 0; i < cmdFrom.Parameters.Count; i++)
			{
				SqlParameter p = cmdFrom.Parameters[i];
				DbParameter newParameter = new DbParameter(p.ParameterName, p.Value);
				newParameter.DbTypes = DbParameter.GetDbTypes(p.DbType);
				newParameter.Direction = p.Direction;
				newParameter.Precision = p.Precision;
				newParameter.Size = p.Size;
				newParameter.Scale = p.Scale;
				newParameter.SourceColumn = p.SourceColumn;
				newParameter.SourceVersion = p.SourceVersion;
				newParameter.SourceColumnNullMapping = p.SourceColumnNullMapping;
				cmdTo.Parameters.Add(newParameter);
			}
		}

		/// <summary>
		/// Replaces the wrapper's parameter list with the one the provider's builder derives for
		/// the underlying command. A command without a connection throws InvalidOperationException,
		/// and a connection of any type other than the three leaves the command unchanged.
		/// </summary>
		public static void DeriveParameters(DbCommand command)
		{
			if (command.Connection == null)
			{
				throw new InvalidOperationException("Connection property has not been set.");
			}
			if (command.Connection.Type == DbConnectionTypes.SqlServer)
			{
				// The provider's builder derives the parameters on the underlying command, and the
				// copy brings them onto this one.
				SqlCommandBuilder.DeriveParameters((SqlCommand)command._command);
				CopyCommand((SqlCommand)command._command, command);
			}
			else if (command.Connection.Type == DbConnectionTypes.Oracle)
			{
				OracleCommandBuilder.DeriveParameters((OracleCommand)command._command);
				CopyCommand((OracleCommand)command._command, command);
			}
			else if (command.Connection.Type == DbConnectionTypes.DB2)
			{
				DB2CommandBuilder.DeriveParameters((DB2Command)command._command);
				CopyCommand((DB2Command)command._command, command);
			}
		}

		/// <summary>
		/// Disposing also disposes the wrapper adapter, whose own Dispose disposes its select,
		/// insert, update and delete commands, so none of them can be used afterwards.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (_sqlBuilder != null)
				{
					_sqlBuilder.Dispose();
					_sqlBuilder = null;
				}
				if (_sqlAdapter != null)
				{
					_sqlAdapter.Dispose();
					_sqlAdapter = null;
				}
				if (_oraBuilder != null)
				{
					_oraBuilder.Dispose();
					_oraBuilder = null;
				}
				if (_oraAdapter != null)
				{
					_oraAdapter.Dispose();
					_oraAdapter = null;
				}
				if (_db2Builder != null)
				{
					_db2Builder.Dispose();
					_db2Builder = null;
				}
				if (_db2Adapter != null)
				{
					_db2Adapter.Dispose();
					_db2Adapter = null;
				}
				if (_adapter != null)
				{
					_adapter.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Regenerates the command on each call, then returns the adapter's DeleteCommand. Later
		/// calls return the same object, because it is only created when missing.
		/// </summary>
		public DbCommand GetDeleteCommand()
		{
			this.SetDeleteCommand();
			return _adapter.DeleteCommand;
		}

		/// <summary>
		/// Same pattern as GetDeleteCommand, for the insert command.
		/// </summary>
		public DbCommand GetInsertCommand()
		{
			this.SetInsertCommand();
			return _adapter.InsertCommand;
		}

		/// <summary>
		/// Same pattern as GetDeleteCommand, for the update command.
		/// </summary>
		public DbCommand GetUpdateCommand()
		{
			this.SetUpdateCommand();
			return _adapter.UpdateCommand;
		}

		/// <summary>
		/// As for insert and update, a missing delete command is created on the select command's
		/// connection.
		/// </summary>
		private void SetDeleteCommand()
		{
			if (_adapter != null && _adapter.DeleteCommand == null)
			{
				_adapter.DeleteCommand = _adapter.SelectCommand.Connection.CreateCommand();
			}
			// The native builder produces its command from the select command's schema. The copy
			// then overwrites the wrapper command's text, type and parameters but keeps its
			// connection.
			if (_sqlBuilder != null)
			{
				SqlCommand c = _sqlBuilder.GetDeleteCommand();
				CopyCommand(c, _adapter.DeleteCommand);
			}
			else if (_oraBuilder != null)
			{
				OracleCommand c = _oraBuilder.GetDeleteCommand();
				CopyCommand(c, _adapter.DeleteCommand);
			}
			else if (_db2Builder != null)
			{
				DB2Command c = _db2Builder.GetDeleteCommand();
				CopyCommand(c, _adapter.DeleteCommand);
			}
		}

		private void SetInsertCommand()
		{
			// As in SetDeleteCommand, a missing insert command is created from the select
			// command's connection and so shares it.
			if (_adapter != null && _adapter.InsertCommand == null)
			{
				_adapter.InsertCommand = _adapter.SelectCommand.Connection.CreateCommand();
			}
			if (_sqlBuilder != null)
			{
				SqlCommand c = _sqlBuilder.GetInsertCommand();
				CopyCommand(c, _adapter.InsertCommand);
			}
			else if (_oraBuilder != null)
			{
				OracleCommand c = _oraBuilder.GetInsertCommand();
				CopyCommand(c, _adapter.InsertCommand);
			}
			else if (_db2Builder != null)
			{
				DB2Command c = _db2Builder.GetInsertCommand();
				CopyCommand(c, _adapter.InsertCommand);
			}
		}

		private void SetUpdateCommand()
		{
			// A missing update command is likewise created on the select command's connection
			// before the copy.
			if (_adapter != null && _adapter.UpdateCommand == null)
			{
				_adapter.UpdateCommand = _adapter.SelectCommand.Connection.CreateCommand();
			}
			if (_sqlBuilder != null)
			{
				SqlCommand c = _sqlBuilder.GetUpdateCommand();
				CopyCommand(c, _adapter.UpdateCommand);
			}
			else if (_oraBuilder != null)
			{
				OracleCommand c = _oraBuilder.GetUpdateCommand();
				CopyCommand(c, _adapter.UpdateCommand);
			}
			else if (_db2Builder != null)
			{
				DB2Command c = _db2Builder.GetUpdateCommand();
				CopyCommand(c, _adapter.UpdateCommand);
			}
		}

		public void RefreshSchema()
		{
			// Discards the native builder's cached schema so that the next generation reads it
			// again.
			if (_sqlBuilder != null)
			{
				_sqlBuilder.RefreshSchema();
			}
			else if (_oraBuilder != null)
			{
				_oraBuilder.RefreshSchema();
			}
			else if (_db2Builder != null)
			{
				_db2Builder.RefreshSchema();
			}
			// All three wrapper commands are regenerated at once, so after a change to the select
			// statement they match the new schema without separate Get calls.
			SetDeleteCommand();
			SetInsertCommand();
			SetUpdateCommand();
		}

		public DbDataAdapter DataAdapter
		{
			get
			{
				return _adapter;
			}
			set
			{
				// The adapter and its select command must be non-null, and a select command
				// without a connection is refused before any field changes.
				if (value.SelectCommand.Connection == null)
				{
					throw new InvalidOperationException("Connection property has not been set.");
				}
				_adapter = value;
				if (_adapter.SelectCommand.Connection.Type == DbConnectionTypes.SqlServer)
				{
					// The native adapter is built over the provider command held in the wrapper's
					// _command, so the native builder reads the same command text and connection
					// as the wrapper.
					_sqlAdapter = new SqlDataAdapter((SqlCommand)(_adapter.SelectCommand._command));
					_sqlBuilder = new SqlCommandBuilder(_sqlAdapter);
					if (_oraBuilder != null)
					{
						_oraBuilder.Dispose();
						_oraBuilder = null;
					}
					if (_oraAdapter != null)
					{
						_oraAdapter.Dispose();
						_oraAdapter = null;
					}
					if (_db2Builder != null)
					{
						_db2Builder.Dispose();
						_db2Builder = null;
					}
					if (_db2Adapter != null)
					{
						_db2Adapter.Dispose();
						_db2Adapter = null;
					}
				}
				else if (_adapter.SelectCommand.Connection.Type == DbConnectionTypes.Oracle)
				{
					_oraAdapter = new OracleDataAdapter((OracleCommand)(_adapter.SelectCommand._command));
					_oraBuilder = new OracleCommandBuilder(_oraAdapter);
					// Clearing the SQL Server pair matters in this branch: every forwarding method
					// tests _sqlBuilder first, so a leftover one would be used instead of the new
					// Oracle builder.
					if (_sqlBuilder != null)
					{
						_sqlBuilder.Dispose();
						_sqlBuilder = null;
					}
					if (_sqlAdapter != null)
					{
						_sqlAdapter.Dispose();
						_sqlAdapter = null;
					}
					if (_db2Builder != null)
					{
						_db2Builder.Dispose();
						_db2Builder = null;
					}
					if (_db2Adapter != null)
					{
						_db2Adapter.Dispose();
						_db2Adapter = null;
					}
				}
				else if (_adapter.SelectCommand.Connection.Type == DbConnectionTypes.DB2)
				{
					_db2Adapter = new DB2DataAdapter((DB2Command)(_adapter.SelectCommand._command));
					_db2Builder = new DB2CommandBuilder(_db2Adapter);
					// Both the SQL Server and Oracle pairs are cleared so that the if/else chains
					// reach the DB2 builder.
					if (_sqlBuilder != null)
					{
						_sqlBuilder.Dispose();
						_sqlBuilder = null;
					}
					if (_sqlAdapter != null)
					{
						_sqlAdapter.Dispose();
						_sqlAdapter = null;
					}
					if (_oraBuilder != null)
					{
						_oraBuilder.Dispose();
						_oraBuilder = null;
					}
					if (_oraAdapter != null)
					{
						_oraAdapter.Dispose();
						_oraAdapter = null;
					}
				}
			}
		}
		/// <summary>
		/// Forwards to the current native builder. It reads null and ignores writes while no
		/// DataAdapter has been set, and each DataAdapter assignment creates a new builder, so a
		/// value set earlier is not carried over.
		/// </summary>
		public string QuotePrefix
		{
			get
			{
				if (_sqlBuilder != null)
				{
					return _sqlBuilder.QuotePrefix;
				}
				else if (_oraBuilder != null)
				{
					return _oraBuilder.QuotePrefix;
				}
				else if (_db2Builder != null)
				{
					return _db2Builder.QuotePrefix;
				}
				return null;
			}
			set
			{
				if (_sqlBuilder != null)
				{
					_sqlBuilder.QuotePrefix = value;
				}
				else if (_oraBuilder != null)
				{
					_oraBuilder.QuotePrefix = value;
				}
				else if (_db2Builder != null)
				{
					_db2Builder.QuotePrefix = value;
				}
			}
		}
		/// <summary>
		/// Follows the same forwarding and reset rules as QuotePrefix.
		/// </summary>
		public string QuoteSuffix
		{
			get
			{
				if (_sqlBuilder != null)
				{
					return _sqlBuilder.QuoteSuffix;
				}
				else if (_oraBuilder != null)
				{
					return _oraBuilder.QuoteSuffix;
				}
				else if (_db2Builder != null)
				{
					return _db2Builder.QuoteSuffix;
				}
				return null;
			}
			set
			{
				if (_sqlBuilder != null)
				{
					_sqlBuilder.QuoteSuffix = value;
				}
				else if (_oraBuilder != null)
				{
					_oraBuilder.QuoteSuffix = value;
				}
				else if (_db2Builder != null)
				{
					_db2Builder.QuoteSuffix = value;
				}
			}
		}
	}
}
