/*
 * Parses a semicolon-separated key=value string in this library's own format into type, server,
 * user, password, database and schema fields, and from them creates the matching SQL Server,
 * Oracle or DB2 provider connection held in _connection. The IDbConnection members forward to that
 * connection, wrapping transactions and commands in this library's DbTransaction and DbCommand
 * together with this instance. Provider StateChange events are re-raised unchanged, and each
 * provider's info message is converted into an array of DbError before InfoMessage is raised. The
 * static BuildConnectionString overloads produce the accepted format, either from separate values
 * or from an OLE DB connection string.
 */
using System;
using System.Data;
using System.Data.OracleClient;
using System.Data.SqlClient;
using System.Text;
using System.Text.RegularExpressions;
using IBM.Data.DB2;
using System.ComponentModel;

namespace BRABEVIO.Database
{
	public sealed class DbConnection : Component, IDbConnection
	{
		#region Private Variables
		/// <summary>
		/// Set by the ConnectionString setter; the forwarding members all use it.
		/// </summary>
		internal IDbConnection _connection = null;
		#endregion

		#region Properties
		private string _server = null;
		/// <summary>
		/// Gets the server to connect to
		/// </summary>
		public string Server
		{
			get
			{
				return _server;
			}
		}

		private string _userid = null;
		/// <summary>
		/// Gets the user id
		/// </summary>
		public string UserId
		{
			get
			{
				return _userid;
			}
		}

		private string _password = null;
		/// <summary>
		/// Gets the password to connect with
		/// </summary>
		public string Password
		{
			get
			{
				return _password;
			}
		}

		private string _database = null;
		/// <summary>
		/// Gets the database name
		/// </summary>
		public string DatabaseName
		{
			get
			{
				return _database;
			}
		}

		private string _schema = null;
		/// <summary>
		/// Gets the schema
		/// </summary>
		public string Schema
		{
			get
			{
				return _schema;
			}
		}

		/// <summary>
		/// Read from a trusted_connection key. The BuildConnectionString overloads never write that
		/// key, so this is true only when the caller appends it, e.g.
		/// "type=SqlServer;server=db1;trusted_connection=true".
		/// </summary>
		private bool _trusted = false;

		private DbConnectionTypes _type;
		/// <summary>
		/// Gets the connection type
		/// </summary>
		public DbConnectionTypes Type
		{
			get
			{
				return _type;
			}
		}
		#endregion

		/// <summary>
		/// The whole string is parsed by the ConnectionString setter, and a missing or unknown type
		/// makes Enum.Parse throw.
		/// </summary>
		public DbConnection(string connectionString)
		{
			this.ConnectionString = connectionString;
		}
		public static string BuildConnectionString(string type, string server, string userid, string password)
		{
			return BuildConnectionString(type, server, userid, password, "", "");
		}
		public static string BuildConnectionString(string type, string server, string userid, string password, string database, string schema)
		{
			try
			{
				// Only checks the name, ignoring case. Any parse failure is reported as an
				// ArgumentException on type, and the caller's text is written unchanged, which the
				// setter later parses case-insensitively.
				Enum.Parse(typeof(DbConnectionTypes), type, true);
			}
			catch
			{
				throw new ArgumentException("Invalid connection type.", "type");
			}
			// E.g. ("Oracle", "orcl", "u", "p") through the four-argument overload yields
			// "type=Oracle;server=orcl;userid=u;password=p;database=;schema=", and the setter
			// reads the empty values back as empty strings.
			return string.Format("type={0};server={1};userid={2};password={3};database={4};schema={5}", type, server, userid, password, database, schema);
		}
		public static string BuildConnectionString(string oleDbConnectionString, string schema)
		{
			string type = "";
			string server = "";
			string userid = "";
			string password = "";
			string database = "";
			// The provider value must equal one of the cases exactly, in the casing shown,
			// although the key lookup itself ignores case. Only the SQL Server case reads a
			// database, and for DB2 the DSN becomes the server, which the setter later passes as
			// Database=.
			switch (GetValue("Provider", oleDbConnectionString))
			{
				case "SQLOLEDB":
					type = "SqlServer";
					server = GetValue("Server", oleDbConnectionString);
					userid = GetValue("UID", oleDbConnectionString);
					password = GetValue("PWD", oleDbConnectionString);
					database = GetValue("Database", oleDbConnectionString);
					break;
				case "ORAOLEDB.ORACLE":
					type = "Oracle";
					server = GetValue("Data Source", oleDbConnectionString);
					userid = GetValue("User ID", oleDbConnectionString);
					password = GetValue("Password", oleDbConnectionString);
					break;
				case "IBMDADB2":
					type = "DB2";
					server = GetValue("DSN", oleDbConnectionString);
					userid = GetValue("UID", oleDbConnectionString);
					password = GetValue("PWD", oleDbConnectionString);
					break;
				default:
					throw new ApplicationException("Invalid connection string.");
			}
			return string.Format("type={0};server={1};userid={2};password={3};database={4};schema={5}", type, server, userid, password, database, schema);
		}
		private static string GetValue(string name, string input)
		{
			// Captures the shortest text after name= up to the next semicolon or the end of input,
			// with trailing spaces trimmed. E.g. "server" on "type=DB2; server = SAMPLE ;userid=u"
			// gives "SAMPLE". The first match in the string wins, and a missing key yields
			// string.Empty.
			Match m = Regex.Match(input, name + @"\s*=\s*(.*?)(?:;|$)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			if (m.Success)
			{
				return m.Groups[1].Value.TrimEnd();
			}
			else
			{
				return string.Empty;
			}
		}

		#region IDbConnection Members
		public void ChangeDatabase(string databaseName)
		{
			_connection.ChangeDatabase(databaseName);
		}
		IDbTransaction IDbConnection.BeginTransaction(IsolationLevel il)
		{
			return new DbTransaction(_connection.BeginTransaction(il), this);
		}
		IDbTransaction IDbConnection.BeginTransaction()
		{
			return new DbTransaction(_connection.BeginTransaction(), this);
		}
		public DbTransaction BeginTransaction(IsolationLevel il)
		{
			return new DbTransaction(_connection.BeginTransaction(il), this);
		}
		public DbTransaction BeginTransaction()
		{
			return new DbTransaction(_connection.BeginTransaction(), this);
		}
		public ConnectionState State
		{
			get
			{
				return _connection.State;
			}
		}
		public string ConnectionString
		{
			// Rebuilt from the parsed fields in the provider's own key syntax, so reading it back
			// gives a provider string rather than the type=... text that was set.
			get
			{
				StringBuilder ret = null;
				if (_type == DbConnectionTypes.SqlServer)
				{
					ret = new StringBuilder();
					ret.AppendFormat("server={0}", _server);
					if (_trusted)
					{
						ret.Append(";Trusted_Connection=True");
					}
					else
					{
						ret.AppendFormat(";user id={0};password={1}", _userid, _password);
					}
					if (_database != null && _database.Length > 0)
					{
						ret.AppendFormat(";database={0}", _database);
					}
					if (_schema != null && _schema.Length > 0)
					{
						// SQL Server receives the schema under the key owner.
						ret.AppendFormat(";owner={0}", _schema);
					}
				}
				else if (_type == DbConnectionTypes.Oracle)
				{
					ret = new StringBuilder();
					ret.AppendFormat("user id={0};password={1};data source={2}", _userid, _password, _server);
					if (_schema != null && _schema.Length > 0)
					{
						ret.AppendFormat(";schema={0}", _schema);
					}
				}
				else if (_type == DbConnectionTypes.DB2)
				{
					ret = new StringBuilder();
					// For DB2 the server value is written as Database, matching the connection
					// created in the setter.
					ret.AppendFormat("UID={0};PWD={1};Database={2}", _userid, _password, _server);
					if (_schema != null && _schema.Length > 0)
					{
						ret.AppendFormat(";schema={0}", _schema);
					}
				}
				return ret.ToString();
			}
			set
			{
				// Each key is read on its own with GetValue, so order does not matter and a
				// missing key becomes an empty string; only type must be present and valid.
				_type = (DbConnectionTypes)Enum.Parse(typeof(DbConnectionTypes), GetValue("type", value), true);
				_server = GetValue("server", value);
				_userid = GetValue("userid", value);
				_password = GetValue("password", value);
				_database = GetValue("database", value);
				_schema = GetValue("schema", value);
				try
				{
					// bool.Parse accepts only true or false, ignoring case. An absent or other
					// value throws and is treated as false.
					_trusted = bool.Parse(GetValue("trusted_connection", value));
				}
				catch
				{
					_trusted = false;
				}
				if (_type == DbConnectionTypes.SqlServer)
				{
					SqlConnection conn;
					if (_trusted)
					{
						// A trusted SQL Server connection leaves out user id and password. The
						// schema is passed to no provider here and is applied in Open, for Oracle
						// only.
						conn = new SqlConnection(string.Format("server={0};database={1};Trusted_Connection=True", _server, _database));
					}
					else
					{
						conn = new SqlConnection(string.Format("user id={0};password={1};server={2};database={3}", _userid, _password, _server, _database));
					}
					conn.StateChange += new StateChangeEventHandler(Conn_StateChange);
					conn.InfoMessage += new SqlInfoMessageEventHandler(sqlConn_InfoMessage);
					_connection = conn;
				}
				else if (_type == DbConnectionTypes.Oracle)
				{
					OracleConnection conn = new OracleConnection(string.Format("user id={0};password={1};data source={2}", _userid, _password, _server));
					conn.StateChange += new StateChangeEventHandler(Conn_StateChange);
					conn.InfoMessage += new OracleInfoMessageEventHandler(oracleConn_InfoMessage);
					_connection = conn;
				}
				else if (_type == DbConnectionTypes.DB2)
				{
					DB2Connection conn = new DB2Connection(string.Format("UID={0};PWD={1};Database={2}", _userid, _password, _server));
					conn.StateChange += new StateChangeEventHandler(Conn_StateChange);
					conn.InfoMessage += new DB2InfoMessageEventHandler(db2Conn_InfoMessage);
					_connection = conn;
				}
			}
		}
		private void Conn_StateChange(object sender, StateChangeEventArgs e)
		{
			if (StateChange != null)
			{
				StateChange(sender, e);
			}
		}
		private void sqlConn_InfoMessage(object sender, SqlInfoMessageEventArgs e)
		{
			// Each SqlError becomes one DbError, with server and procedure joined as
			// "server:procedure". The array is built even when no handler is attached.
			DbError[] errors = new DbError[e.Errors.Count];
			for (int i = 0; i < e.Errors.Count; i++)
			{
				SqlError err = e.Errors[i];
				errors[i] = new DbError(err.Message, err.Source, err.Server + ":" + err.Procedure, err.LineNumber, err.Number);
			}
			if (InfoMessage != null)
			{
				InfoMessage(sender, new DbInfoMessageEventArgs(errors));
			}
		}
		private void oracleConn_InfoMessage(object sender, OracleInfoMessageEventArgs e)
		{
			// The Oracle event carries a single message, so the array has one entry, with an empty
			// procedure and -1 as line number.
			DbError[] errors = new DbError[1];
			errors[0] = new DbError(e.Message, e.Source, "", -1, e.Code);
			if (InfoMessage != null)
			{
				InfoMessage(sender, new DbInfoMessageEventArgs(errors));
			}
		}
		private void db2Conn_InfoMessage(object sender, DB2InfoMessageEventArgs e)
		{
			DbError[] errors = new DbError[e.Errors.Count];
			for (int i = 0; i < e.Errors.Count; i++)
			{
				DB2Error err = e.Errors[i];
				// DB2 errors fill the third position with the SQLSTATE, and both numeric fields
				// are -1.
				errors[i] = new DbError(err.Message, err.Source, err.SQLState, -1, -1);
			}
			if (InfoMessage != null)
			{
				InfoMessage(sender, new DbInfoMessageEventArgs(errors));
			}
		}
		public event StateChangeEventHandler StateChange;
		public event DBInfoMessageHandler InfoMessage;
		
		public DbCommand CreateCommand()
		{
			return new DbCommand(_connection.CreateCommand(), this);
		}
		IDbCommand IDbConnection.CreateCommand()
		{
			return new DbCommand(_connection.CreateCommand(), this);
		}
		public void Open()
		{
			_connection.Open();
			// The schema is applied after opening, only for Oracle. Schema is never null here,
			// because GetValue returns string.Empty for a missing key.
			if (this.Type == DbConnectionTypes.Oracle && this.Schema.Trim() != "")
			{
				// The name is formatted straight into the SQL text, so it must start with a letter
				// followed only by letters, digits, _, $ or #. E.g. HR_APP passes, while HR;X
				// throws before any command runs.
				if (!Regex.IsMatch(this.Schema, @"^[A-Za-z][A-Za-z0-9_$#]*$"))
				{
					throw new InvalidOperationException("Invalid schema name.");
				}
				// The command is disposed at once, and the connection stays open for the caller.
				using (IDbCommand c = this.CreateCommand())
				{
					c.CommandText = string.Format("ALTER SESSION SET CURRENT_SCHEMA={0}", this.Schema);
					c.ExecuteNonQuery();
				}
			}
		}
		public void Close()
		{
			_connection.Close();
		}
		public string Database
		{
			get
			{
				return _connection.Database;
			}
		}
		public int ConnectionTimeout
		{
			get
			{
				return _connection.ConnectionTimeout;
			}
		}
		#endregion
		#region IDisposable Members
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// An open connection is closed before the provider connection is disposed.
				if (this.State == ConnectionState.Open)
				{
					this.Close();
				}
				_connection.Dispose();
			}
			base.Dispose(disposing);
		}
		#endregion
	}
}
