// Stand-in for IBM's DB2 .NET provider, which no package registry serves. It has only the members
// that BRABEVIO.Database calls, and hands every call on to PostgreSQL through Npgsql: the
// connection string's UID, PWD and Database name the PostgreSQL user, password and database on
// this machine, and PostgreSQL notices become DB2 info messages.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using Npgsql;
using NpgsqlTypes;

namespace IBM.Data.DB2
{
	public enum DB2Type
	{
		BigInt,
		Binary,
		Blob,
		Char,
		Decimal,
		Double,
		Float,
		Integer,
		Real,
		SmallInt,
		Timestamp,
		VarBinary,
		VarChar
	}

	public delegate void DB2InfoMessageEventHandler(object sender, DB2InfoMessageEventArgs e);

	public sealed class DB2Error
	{
		public string Message;
		public string Source;
		public string SQLState;
	}

	public sealed class DB2ErrorCollection
	{
		private List<DB2Error> _errors = new List<DB2Error>();

		internal DB2ErrorCollection(DB2Error error)
		{
			_errors.Add(error);
		}

		public int Count
		{
			get { return _errors.Count; }
		}

		public DB2Error this[int index]
		{
			get { return _errors[index]; }
		}
	}

	public sealed class DB2InfoMessageEventArgs : EventArgs
	{
		public readonly DB2ErrorCollection Errors;

		internal DB2InfoMessageEventArgs(DB2ErrorCollection errors)
		{
			Errors = errors;
		}
	}

	public sealed class DB2Connection : DbConnection
	{
		internal NpgsqlConnection _connection;
		private string _connectionString;

		public event DB2InfoMessageEventHandler InfoMessage;

		public DB2Connection(string connectionString)
		{
			_connection = new NpgsqlConnection();
			_connection.StateChange += delegate(object sender, StateChangeEventArgs e) { OnStateChange(e); };
			_connection.Notice += delegate(object sender, NpgsqlNoticeEventArgs e)
			{
				if (InfoMessage != null)
				{
					DB2Error error = new DB2Error();
					error.Message = e.Notice.MessageText;
					error.Source = "IBM.Data.DB2";
					error.SQLState = e.Notice.SqlState;
					InfoMessage(this, new DB2InfoMessageEventArgs(new DB2ErrorCollection(error)));
				}
			};
			ConnectionString = connectionString;
		}

		private static string GetValue(string name, string input)
		{
			Match m = Regex.Match(input, @"(?:^|;)\s*" + name + @"\s*=\s*([^;]*)", RegexOptions.IgnoreCase);
			return m.Success ? m.Groups[1].Value.Trim() : "";
		}

		public override string ConnectionString
		{
			get { return _connectionString; }
			set
			{
				_connectionString = value;
				NpgsqlConnectionStringBuilder b = new NpgsqlConnectionStringBuilder();
				// Only UID, PWD and Database are read, and the host is fixed, so Server and any
				// other keyword are ignored; IBM's provider connects to the server the string
				// names.
				b.Host = "localhost";
				b.Username = GetValue("UID", value);
				b.Password = GetValue("PWD", value);
				b.Database = GetValue("Database", value);
				_connection.ConnectionString = b.ConnectionString;
			}
		}

		public override string Database
		{
			get { return _connection.Database; }
		}

		public override string DataSource
		{
			get { return _connection.DataSource; }
		}

		public override string ServerVersion
		{
			get { return _connection.ServerVersion; }
		}

		public override ConnectionState State
		{
			get { return _connection.State; }
		}

		public override void ChangeDatabase(string databaseName)
		{
			_connection.ChangeDatabase(databaseName);
		}

		public override void Open()
		{
			_connection.Open();
		}

		public override void Close()
		{
			_connection.Close();
		}

		protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
		{
			return new DB2Transaction(_connection.BeginTransaction(isolationLevel), this);
		}

		protected override DbCommand CreateDbCommand()
		{
			DB2Command command = new DB2Command();
			command.Connection = this;
			return command;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				_connection.Dispose();
			}
			base.Dispose(disposing);
		}
	}

	public sealed class DB2Transaction : DbTransaction
	{
		internal NpgsqlTransaction _transaction;
		private DB2Connection _connection;

		internal DB2Transaction(NpgsqlTransaction transaction, DB2Connection connection)
		{
			_transaction = transaction;
			_connection = connection;
		}

		/// <summary>
		/// Null once the transaction is committed or rolled back.
		/// </summary>
		protected override DbConnection DbConnection
		{
			get { return _transaction.Connection == null ? null : _connection; }
		}

		public override IsolationLevel IsolationLevel
		{
			get { return _transaction.IsolationLevel; }
		}

		public override void Commit()
		{
			_transaction.Commit();
		}

		public override void Rollback()
		{
			_transaction.Rollback();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				_transaction.Dispose();
			}
			base.Dispose(disposing);
		}
	}

	public sealed class DB2Command : DbCommand
	{
		private DB2Connection _connection;
		private DB2Transaction _transaction;
		private DB2ParameterCollection _parameters = new DB2ParameterCollection();
		private NpgsqlCommand _running;

		public override string CommandText { get; set; }
		public override int CommandTimeout { get; set; }
		public override CommandType CommandType { get; set; }
		public override bool DesignTimeVisible { get; set; }
		public override UpdateRowSource UpdatedRowSource { get; set; }

		public DB2Command()
		{
			CommandTimeout = 30;
			CommandType = CommandType.Text;
		}

		public new DB2ParameterCollection Parameters
		{
			get { return _parameters; }
		}

		protected override DbParameterCollection DbParameterCollection
		{
			get { return _parameters; }
		}

		protected override DbConnection DbConnection
		{
			get { return _connection; }
			set { _connection = (DB2Connection)value; }
		}

		protected override DbTransaction DbTransaction
		{
			get { return _transaction; }
			set { _transaction = (DB2Transaction)value; }
		}

		protected override DbParameter CreateDbParameter()
		{
			return new DB2Parameter();
		}

		public override void Cancel()
		{
			if (_running != null)
			{
				_running.Cancel();
			}
		}

		/// <summary>
		/// Prepare does nothing in this stub, while IBM's DB2Command.Prepare prepares the statement
		/// on the server; here each execute builds a new Npgsql command from the text.
		/// </summary>
		public override void Prepare()
		{
		}

		/// <summary>
		/// A parameter's name, standing bare in the text as DB2 host variables do, becomes an
		/// Npgsql marker. Names match with case, and not after a '.', '@' or ':'.
		/// </summary>
		private NpgsqlCommand CreateNpgsqlCommand()
		{
			string text = CommandText;
			NpgsqlCommand command = new NpgsqlCommand();
			foreach (DB2Parameter p in _parameters)
			{
				string name = p.ParameterName.TrimStart('@', ':');
				text = Regex.Replace(text, @"(?<![\w.@:$])" + Regex.Escape(name) + @"(?![\w.(])", "@" + name);
				command.Parameters.Add(p.GetNpgsqlParameter(name));
			}
			command.CommandText = text;
			command.CommandType = CommandType;
			command.CommandTimeout = CommandTimeout;
			command.Connection = _connection._connection;
			command.Transaction = _transaction == null ? null : _transaction._transaction;
			_running = command;
			return command;
		}

		protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
		{
			return CreateNpgsqlCommand().ExecuteReader(behavior);
		}

		public override int ExecuteNonQuery()
		{
			return CreateNpgsqlCommand().ExecuteNonQuery();
		}

		public override object ExecuteScalar()
		{
			return CreateNpgsqlCommand().ExecuteScalar();
		}
	}

	public sealed class DB2Parameter : DbParameter
	{
		private DB2Type _type = DB2Type.VarChar;

		public override ParameterDirection Direction { get; set; }
		public override bool IsNullable { get; set; }
		public override string ParameterName { get; set; }
		public override int Size { get; set; }
		public override string SourceColumn { get; set; }
		public override bool SourceColumnNullMapping { get; set; }
		public override DataRowVersion SourceVersion { get; set; }
		public override object Value { get; set; }

		public DB2Parameter()
		{
			Direction = ParameterDirection.Input;
			SourceVersion = DataRowVersion.Current;
		}

		public DB2Parameter(string parameterName, DB2Type type, int size, ParameterDirection direction, bool isNullable, byte precision, byte scale, string sourceColumn, DataRowVersion sourceVersion, object value)
		{
			ParameterName = parameterName;
			_type = type;
			Size = size;
			Direction = direction;
			IsNullable = isNullable;
			Precision = precision;
			Scale = scale;
			SourceColumn = sourceColumn;
			SourceVersion = sourceVersion;
			Value = value;
		}

		public DB2Type DB2Type
		{
			get { return _type; }
			set { _type = value; }
		}

		private static readonly DB2Type[] _db2Types = { DB2Type.VarChar, DB2Type.SmallInt, DB2Type.Integer, DB2Type.BigInt, DB2Type.Decimal, DB2Type.Float, DB2Type.Real, DB2Type.Timestamp, DB2Type.Binary };
		private static readonly DbType[] _dbTypes = { DbType.AnsiString, DbType.Int16, DbType.Int32, DbType.Int64, DbType.Decimal, DbType.Double, DbType.Single, DbType.DateTime, DbType.Binary };
		private static readonly Type[] _types = { typeof(string), typeof(short), typeof(int), typeof(long), typeof(decimal), typeof(double), typeof(float), typeof(DateTime), typeof(byte[]) };
		private static readonly NpgsqlDbType[] _npgsqlTypes = { NpgsqlDbType.Varchar, NpgsqlDbType.Smallint, NpgsqlDbType.Integer, NpgsqlDbType.Bigint, NpgsqlDbType.Numeric, NpgsqlDbType.Double, NpgsqlDbType.Real, NpgsqlDbType.Timestamp, NpgsqlDbType.Bytea };

		/// <summary>
		/// The row of the type tables above that a DB2 type belongs to.
		/// </summary>
		private static int TypeIndex(DB2Type type)
		{
			switch (type)
			{
				case DB2Type.Char:
					return 0;
				case DB2Type.Double:
					return 5;
				case DB2Type.VarBinary:
				case DB2Type.Blob:
					return 8;
			}
			return Array.IndexOf(_db2Types, type);
		}

		public override DbType DbType
		{
			get { return _dbTypes[TypeIndex(_type)]; }
			set
			{
				int i = Array.IndexOf(_dbTypes, value);
				_type = i < 0 ? DB2Type.VarChar : _db2Types[i];
			}
		}

		internal void SetType(Type type)
		{
			int i = Array.IndexOf(_types, type);
			_type = i < 0 ? DB2Type.VarChar : _db2Types[i];
		}

		public override void ResetDbType()
		{
			_type = DB2Type.VarChar;
		}

		internal NpgsqlParameter GetNpgsqlParameter(string name)
		{
			int i = TypeIndex(_type);
			object value = Value;
			if (value != null && value != DBNull.Value && i != 8)
			{
				value = Convert.ChangeType(value, _types[i]);
			}
			NpgsqlParameter p = new NpgsqlParameter(name, _npgsqlTypes[i]);
			p.Value = value == null ? DBNull.Value : value;
			p.Direction = Direction;
			return p;
		}
	}

	public sealed class DB2ParameterCollection : DbParameterCollection
	{
		private List<DB2Parameter> _items = new List<DB2Parameter>();

		public new DB2Parameter this[int index]
		{
			get { return _items[index]; }
		}

		public override int Count
		{
			get { return _items.Count; }
		}

		public override object SyncRoot
		{
			get { return ((ICollection)_items).SyncRoot; }
		}

		public override int Add(object value)
		{
			_items.Add((DB2Parameter)value);
			return _items.Count - 1;
		}

		public override void AddRange(Array values)
		{
			foreach (object value in values)
			{
				Add(value);
			}
		}

		public override void Clear()
		{
			_items.Clear();
		}

		public override bool Contains(object value)
		{
			return _items.Contains((DB2Parameter)value);
		}

		public override bool Contains(string value)
		{
			return IndexOf(value) >= 0;
		}

		public override void CopyTo(Array array, int index)
		{
			((ICollection)_items).CopyTo(array, index);
		}

		public override IEnumerator GetEnumerator()
		{
			return _items.GetEnumerator();
		}

		protected override DbParameter GetParameter(int index)
		{
			return _items[index];
		}

		protected override DbParameter GetParameter(string parameterName)
		{
			return _items[IndexOf(parameterName)];
		}

		public override int IndexOf(object value)
		{
			return _items.IndexOf((DB2Parameter)value);
		}

		public override int IndexOf(string parameterName)
		{
			return _items.FindIndex(delegate(DB2Parameter p) { return string.Compare(p.ParameterName, parameterName, true) == 0; });
		}

		public override void Insert(int index, object value)
		{
			_items.Insert(index, (DB2Parameter)value);
		}

		public override void Remove(object value)
		{
			_items.Remove((DB2Parameter)value);
		}

		public override void RemoveAt(int index)
		{
			_items.RemoveAt(index);
		}

		public override void RemoveAt(string parameterName)
		{
			_items.RemoveAt(IndexOf(parameterName));
		}

		protected override void SetParameter(int index, DbParameter value)
		{
			_items[index] = (DB2Parameter)value;
		}

		protected override void SetParameter(string parameterName, DbParameter value)
		{
			_items[IndexOf(parameterName)] = (DB2Parameter)value;
		}
	}

	public sealed class DB2DataAdapter : DbDataAdapter
	{
		public DB2DataAdapter(DB2Command selectCommand)
		{
			SelectCommand = selectCommand;
		}
	}

	/// <summary>
	/// The statements come from System.Data's own command builder, on the schema that PostgreSQL
	/// gives for the select command. Parameters are named p1, p2, ...
	/// </summary>
	public sealed class DB2CommandBuilder : DbCommandBuilder
	{
		public DB2CommandBuilder(DB2DataAdapter adapter)
		{
			DataAdapter = adapter;
		}

		/// <summary>
		/// The parameters of the PostgreSQL function that the command names, as Npgsql finds them.
		/// </summary>
		public static void DeriveParameters(DB2Command command)
		{
			NpgsqlCommand c = new NpgsqlCommand(command.CommandText, ((DB2Connection)command.Connection)._connection);
			c.CommandType = CommandType.StoredProcedure;
			NpgsqlCommandBuilder.DeriveParameters(c);
			command.Parameters.Clear();
			foreach (NpgsqlParameter p in c.Parameters)
			{
				DB2Parameter parameter = new DB2Parameter();
				parameter.ParameterName = p.ParameterName;
				parameter.Direction = p.Direction;
				parameter.DbType = p.DbType;
				command.Parameters.Add(parameter);
			}
		}

		public new DB2Command GetDeleteCommand()
		{
			return (DB2Command)base.GetDeleteCommand();
		}

		public new DB2Command GetInsertCommand()
		{
			return (DB2Command)base.GetInsertCommand();
		}

		public new DB2Command GetUpdateCommand()
		{
			return (DB2Command)base.GetUpdateCommand();
		}

		protected override void ApplyParameterInfo(DbParameter parameter, DataRow row, System.Data.StatementType statementType, bool whereClause)
		{
			((DB2Parameter)parameter).SetType((Type)row[SchemaTableColumn.DataType]);
		}

		protected override string GetParameterName(int parameterOrdinal)
		{
			return "p" + parameterOrdinal;
		}

		protected override string GetParameterName(string parameterName)
		{
			return "p" + parameterName;
		}

		protected override string GetParameterPlaceholder(int parameterOrdinal)
		{
			return "@p" + parameterOrdinal;
		}

		/// <summary>
		/// This stub attaches no handler to the adapter's RowUpdating event, so the builder
		/// supplies no missing insert, update or delete command during Update; IBM's builder, like
		/// the other System.Data builders, registers one there to supply them.
		/// </summary>
		protected override void SetRowUpdatingHandler(DbDataAdapter adapter)
		{
		}
	}
}
